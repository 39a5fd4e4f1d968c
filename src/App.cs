/*
 * Registers, at startup, a handler that supplies missing libraries from copies embedded in the
 * running program, and offers static helpers for shortcuts, downloads and folder cleanup. The
 * handler runs only when the runtime cannot find an assembly on its own. Install paths are built
 * from the user's roaming application data folder. Empty and DeleteDirectory call each other to
 * clear a folder tree depth-first, so one locked or missing item does not stop the rest.
 */
using MahApps.Metro;
using IWshRuntimeLibrary;
using System;
using System.Windows;
using System.IO;
using System.Security.Principal;
using System.IO.Compression;
using System.Windows.Resources;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Reflection;
using System.Linq;


namespace InstallMe
{
    public partial class App : Application
    {
        public const string AppName = "TouchMe";
        public const string DevName = "DordaRia";

        public static string AppData = Environment.ExpandEnvironmentVariables("%AppData%");
        /// <summary>
        /// Built when the type initializes, giving &lt;AppData&gt;\DordaRia\TouchMe.
        /// </summary>
        public static string InstallDirectory = AppData + "\\" + DevName + "\\" + AppName;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler((sender, args) =>
            {
                // A full name such as "MahApps.Metro, Version=..., Culture=neutral" becomes
                // "MahApps.Metro", and then "MahApps_Metro" below. This form is only used by the
                // two skip checks.
                string assemblyName = args.Name.Contains(',') ? args.Name.Substring(0, args.Name.IndexOf(',')) : args.Name.Replace(".dll", "");
                assemblyName = assemblyName.Replace(".", "_");
                // Requests for satellite resource assemblies get null, so the runtime falls back
                // to its own handling.
                if (assemblyName.EndsWith("_resources")) return null;
                if (assemblyName.ToLower().Contains("presentationframework")) return null;
                // An embedded resource is named with the default namespace plus the file name, for
                // example "InstallMe.MahApps.Metro.dll".
                string resourceName = "InstallMe." + new AssemblyName(args.Name).Name + ".dll";
                using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    // Returning null lets the runtime report the normal load failure.
                    if (resourceStream == null) return null;
                    byte[] block = new byte[resourceStream.Length];
                    resourceStream.Read(block, 0, block.Length);
                    return Assembly.Load(block);
                }
            });
        }
    }

    public class FileHelper
    {
        /// <summary>
        /// Creates an application shortcut in the start menu/Windows search
        /// </summary>
        /// <param name="ResultingShortcutPath">Path of the shortcut file to create</param>
        /// <param name="TargetPath">Absolute path of a running executable</param>
        /// <param name="Description">Shortcut's description</param>
        public static void CreateShortcut(string ResultingShortcutPath, string TargetPath, string Description)
        {
            // Save writes the .lnk file to ResultingShortcutPath.
            WshShell wsh = new WshShell();
            IWshShortcut Shortcut = (IWshShortcut)wsh.CreateShortcut(ResultingShortcutPath);
            Shortcut.Description = Description;
            Shortcut.TargetPath = TargetPath;
            Shortcut.Save();
        }

        public static async Task DownloadFileAsync(string url, string localFile)
        {
            // The client is disposed only after the awaited download ends; download errors reach
            // the caller.
            using (var client = new System.Net.WebClient())
            {
                await client.DownloadFileTaskAsync(url, localFile);
            }
        }


        public static void Empty(string path)
        {
            DirectoryInfo directory = new DirectoryInfo(path);
            // A missing path throws here, and that is not caught in this method.
            foreach (FileInfo fileInfo in directory.GetFiles())
            {
                try
                {
                    DeleteFile(fileInfo.FullName);
                }
                catch (Exception)
                {
                }
            }
            foreach (DirectoryInfo directoryInfo in directory.GetDirectories())
            {
                try
                {
                    DeleteDirectory(directoryInfo.FullName);
                }
                catch (Exception)
                {
                }
            }
        }

        public static void DeleteDirectory(string path)
        {
            try
            {
                Empty(path);
                DirectoryInfo directory = new DirectoryInfo(path);
                // Delete without recursion needs an empty folder, which is why Empty runs first.
                // Every failure is swallowed, so this never throws.
                directory.Delete();
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (Exception)
            {
            }
        }

        public static void CreateDirectory(string path)
        {
            try
            {
                // Creates any missing parent folders, and does nothing if the folder already
                // exists.
                Directory.CreateDirectory(path);
            }
            catch { }
        }

        public static void DeleteFile(string path)
        {
            try
            {
                // Other errors, such as access denied, reach the caller. Empty catches them.
                System.IO.File.Delete(path);
            }
            catch (DirectoryNotFoundException)
            {
            }
        }
    }
}

/*
 * Installs, updates and removes a per-user application, either from WPF buttons or from
 * command-line switches. The constructor checks each argument: the two startup switches create or
 * delete a Startup-folder shortcut and exit, while the update and install switches run Update or
 * Install on a background task, try once more after five seconds if the first try fails, and then
 * shut down. The buttons run the same Install and Uninstall on worker threads and show the outcome
 * by switching among five page grids through the dispatcher. KillExisting runs before any file
 * work so that running copies release their files.
 */
using System;
using System.IO;
using System.Windows;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;
using Microsoft.Win32;

using Helpers;

namespace InstallMe
{
	public partial class MainWindow
	{
		public const string AppName = "TouchMe";
		public const string DevName = "DordaRia";

		public const string AppExeName = AppName + ".exe";
		public const string InstallerExeName = "InstallMe.exe";
		public const string InstallPackageName = AppName + ".zip";
		public const string BetaInstallPackageName = AppName + "Beta.zip";
		public const string AppLinkName = AppName + " Engine.lnk";

		/// <summary>
		/// Package and installer URLs are built by joining this base with file names, so it must
		/// end with a slash.
		/// </summary>
		public const string ServerUrl = "https://downloads.ixvotix.example/" + AppName + "/";
		public const string InstallPackageUrl = ServerUrl + InstallPackageName;
		public const string InstallerExeUrl = ServerUrl + InstallerExeName;
		public const string TouchMeInstallerUrl = InstallerExeUrl;

		/// <summary>
		/// The switches are these prefixes joined to an action name, so Add + Startup is
		/// "+Startup"; only the four cases in the constructor are handled.
		/// </summary>
		public const string Remove = "-";
		public const string Add = "+";
		public const string Full = "Full";
		public const string Startup = "Startup";
		public const string UpdateMe = "UpdateMe";
		public const string InstallMe = "InstallMe";

		public static string SettingsFileName = "TouchMeSettings.xml";
		public static string VerificationFileName = "TouchMeVersions.xml";

		public static string Valid = "Valid";
		public static string Invalid = "Invalid";

		public static string AppData = Environment.ExpandEnvironmentVariables("%AppData%");
		public static string InstallDirectory = AppData + @"\" + DevName + @"\" + AppName;
		public static string BetaInstallDirectory = AppData + @"\" + "Calmero Development";

		public MainWindow()
		{
			InitializeComponent();
			var args = Environment.GetCommandLineArgs();
			// The executable path, which comes first in the arguments, matches no case; any
			// argument that is not a known switch is ignored, and the window stays on its normal
			// page.
			foreach(var a in args)
			{
				switch(a)
				{
					case Add + Startup:
						FileHelper.CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Startup) + @"\" + AppLinkName,
						                          InstallDirectory + @"\" + AppExeName,
						                          DevName);
						Application.Current.Shutdown();
						break;

					case Remove + Startup:
						File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.Startup) + @"\" + AppLinkName);
						Application.Current.Shutdown();
						break;

					case Add + UpdateMe:
						// This work runs off the UI thread, so page changes and shutdown go
						// through the dispatcher. The second attempt's result is not checked, and
						// shutdown follows either way.
						Task.Factory.StartNew(async () =>
						{
							Dispatcher.Invoke(() => SwitchTo(gLoadingPage));
							bool IsUpdated = await Update();
							if(!IsUpdated)
							{
								Thread.Sleep(5000);
								await Update();
							}
							Application.Current.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Send);
						});
						break;

					case Add + InstallMe:
						Task.Factory.StartNew(async () =>
						{
							Dispatcher.Invoke(() => SwitchTo(gLoadingPage));
							bool IsInstalled = await Install();
							if(!IsInstalled)
							{
								Thread.Sleep(5000);
								await Install();
							}

							var psi = new ProcessStartInfo();
							psi.Arguments = "";
							// This is a relative name, so it resolves against the current
							// directory, which Install sets to InstallDirectory once it gets that
							// far.
							psi.FileName = AppExeName;
							Process.Start(psi);

							Thread.Sleep(100);
							Application.Current.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Send);
						});
						break;
				}
			}
		}

		private void Application_Startup(object sender, StartupEventArgs e)
		{

		}

		/// <summary>
		/// Install returns false if a running copy can't be killed or any step throws. It removes
		/// the old install, recreates InstallDirectory and then downloads the package and this
		/// installer at the same time.
		/// </summary>
		private async Task<bool> Install()
		{
			try
			{
				if(!KillExisting())
					return false;
				// The pause gives killed processes time to release file handles before their
				// folder is deleted.
				Thread.Sleep(500);

				Uninstall();

				FileHelper.DeleteDirectory(InstallDirectory);
				Directory.CreateDirectory(InstallDirectory);
				// The process-wide current directory makes the relative names used for download,
				// extraction and deletion resolve inside InstallDirectory.
				Directory.SetCurrentDirectory(InstallDirectory);

				var t1 = FileHelper.DownloadFileAsync(InstallPackageUrl, InstallPackageName);
				// Only the package download is awaited before extraction; this installer download
				// runs on and is awaited at the end, and it becomes the file that UninstallString
				// points to.
				var t2 = FileHelper.DownloadFileAsync(InstallerExeUrl, InstallerExeName);
				await t1;

				Compression.ImprovedExtractToDirectory(InstallPackageName, InstallDirectory, Compression.Overwrite.Always);
				FileHelper.DeleteFile(InstallPackageName);

				var deskPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
				FileHelper.CreateShortcut(deskPath + @"\" + AppLinkName,
				                          InstallDirectory + @"\" + AppExeName,
				                          DevName);

				var psi = new ProcessStartInfo();
				psi.Arguments = "Installation";
				psi.FileName = InstallDirectory + @"\" + AppExeName;
				Process.Start(psi);

				var startPath = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
				FileHelper.CreateShortcut(startPath + @"\" + AppLinkName,
				                          InstallDirectory + @"\" + AppExeName,
				                          DevName);

				// A key under the current user's Uninstall path lists the app among that user's
				// installed programs; DisplayIcon reuses the app executable.
				string RegInstallPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppName;

				var Key = Registry.CurrentUser.CreateSubKey(RegInstallPath);
				Key.SetValue("DisplayName", AppName + " Engine");
				Key.SetValue("InstallLocation", InstallDirectory);
				Key.SetValue("UninstallString", "\"" + InstallDirectory + @"\" + InstallerExeName + "\"");
				Key.SetValue("DisplayIcon", InstallDirectory + @"\" + AppExeName);
				Key.SetValue("Publisher", DevName);
				Key.Close();

				// Any exception from the installer download surfaces at this await and turns the
				// result into false, even though the app has already been launched.
				Thread.Sleep(6000);
				await t2;
				return true;
			}
			catch(Exception) { return false; }
		}

		/// <summary>
		/// Uninstall returns false if a running copy can't be killed. It deletes the install and
		/// beta folders, shortcuts under both link names in the desktop, Start Menu and Startup
		/// folders, and the registry key.
		/// </summary>
		private bool Uninstall()
		{
			try
			{
				if(!KillExisting())
					return false;

				FileHelper.DeleteDirectory(InstallDirectory);
				FileHelper.DeleteDirectory(BetaInstallDirectory);

				var desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
				FileHelper.DeleteFile(desk + @"\" + AppName + ".lnk");
				FileHelper.DeleteFile(desk + @"\" + AppLinkName);
				FileHelper.DeleteFile(desk + @"\" + AppLinkName);

				var menu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
				FileHelper.DeleteFile(menu + @"\" + AppName + ".lnk");
				FileHelper.DeleteFile(menu + @"\" + AppLinkName);
				FileHelper.DeleteFile(menu + @"\Programs\" + AppName + ".lnk");
				FileHelper.DeleteFile(menu + @"\Programs\" + AppLinkName);
				FileHelper.DeleteFile(menu + @"\" + AppLinkName);
				FileHelper.DeleteFile(menu + @"\Programs\" + AppLinkName);

				var startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
				FileHelper.DeleteFile(startup + @"\" + AppName + ".lnk");
				FileHelper.DeleteFile(startup + @"\" + AppLinkName);
				FileHelper.DeleteFile(startup + @"\" + AppLinkName);

				// DeleteSubKey throws ArgumentException when the key is missing, so an app that
				// was never registered still counts as uninstalled.
				try
				{
					string RegInstallPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppName;
					Registry.CurrentUser.DeleteSubKey(RegInstallPath);
				}
				catch(ArgumentException) { }

				return true;
			}
			catch(Exception) { return false; }
		}

		/// <summary>
		/// Update starts the download before killing processes so the two overlap. It extracts into
		/// the current directory, not InstallDirectory, and the launch after the try is not covered
		/// by its catch.
		/// </summary>
		private async Task<bool> Update()
		{
			try
			{
				var t1 = FileHelper.DownloadFileAsync(InstallPackageUrl, InstallPackageName);

				if(!KillExisting())
					return false;
				Thread.Sleep(1000);
				await t1;

				Compression.ImprovedExtractToDirectory(InstallPackageName, ".\\", Compression.Overwrite.Always);
			}
			catch(Exception) { return false; }

			var psi = new ProcessStartInfo();
			psi.Arguments = "";
			psi.FileName = AppExeName;
			Process.Start(psi);
			return true;
		}

		private void btnInstall_Click(object sender, RoutedEventArgs e)
		{
			SwitchTo(gLoadingPage);
			// An async lambda given to Thread runs as async void: after the first await that has
			// to wait, it resumes on a pool thread, so the result page goes through the
			// application dispatcher.
			var tInstall = new Thread(async () =>
			{
				bool success = await Install();

				Action act = success ? (Action)(() => SwitchTo(gInstalledPage))
				             : () => SwitchTo(gErrorPage);

				await Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, act);
			});
			tInstall.Start();
			while(!tInstall.IsAlive);
		}

		private void btnUninstall_Click(object sender, RoutedEventArgs e)
		{
			SwitchTo(gLoadingPage);
			var tUninstall = new Thread(async () =>
			{
				// Uninstall runs synchronously here, and the two-second pause keeps the loading
				// page visible before the result page.
				bool success = Uninstall();
				Thread.Sleep(2000);
				if(success)
				{
					Action act = () => SwitchTo(gUninstalledPage);
					await Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, act);
				}
				else
				{
					Action act = () => SwitchTo(gErrorPage);
					await Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, act);
				}
			});
			tUninstall.Start();
			while(!tUninstall.IsAlive);
		}

		private void btnLaunch_Click(object sender, RoutedEventArgs e)
		{
			// Unlike the switch paths, this starts the executable by its full path, so it doesn't
			// depend on the current directory.
			Process.Start(new ProcessStartInfo { Arguments = "", FileName = InstallDirectory + @"\" + AppExeName });
			Thread.Sleep(100);
			Application.Current.Shutdown();
		}

		private void btnAgain_Click(object sender, RoutedEventArgs e)
		{
			SwitchTo(gInitPage);
		}

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			Application.Current.Shutdown();
		}

		/// <summary>
		/// Exactly one of the five grids is shown and the others are collapsed; a grid not among
		/// them hides all five. This must run on the UI thread.
		/// </summary>
		private void SwitchTo(Grid g)
		{
			gInitPage.Visibility = g.Equals(gInitPage) ? Visibility.Visible : Visibility.Collapsed;
			gLoadingPage.Visibility = g.Equals(gLoadingPage) ? Visibility.Visible : Visibility.Collapsed;
			gInstalledPage.Visibility = g.Equals(gInstalledPage) ? Visibility.Visible : Visibility.Collapsed;
			gUninstalledPage.Visibility = g.Equals(gUninstalledPage) ? Visibility.Visible : Visibility.Collapsed;
			gErrorPage.Visibility = g.Equals(gErrorPage) ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// Each running process is scanned, and a failure to read or kill one sets the result to
		/// false without stopping the scan.
		/// </summary>
		public static bool KillExisting()
		{
			bool Success = true;
			Process[] AppsFound = Process.GetProcesses();
			foreach(Process app in AppsFound)
			{
				try
				{
					// The match ignores case: "TouchMe" or "touchmebeta" would be killed, but a
					// name containing "studio" is spared, and this installer's own "InstallMe"
					// name does not match.
					if(app.ProcessName.ToLower().Contains(AppName.ToLower()) && !app.ProcessName.ToLower().Contains("studio"))
					{
						app.Kill();
						// Waiting up to one second per killed process keeps its files from still
						// being locked when deletion starts.
						app.WaitForExit(1000);
					}
				}
				catch { Success = false; }
			}
			return Success;
		}
	}
}

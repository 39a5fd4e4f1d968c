/*
 * Stand-in for the Windows Script Host COM library, which has no package and no COM here. Only
 * the members InstallMe calls: Save writes the shortcut as a plain text file whose lines hold the
 * target path and the description.
 */
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string Description { get; set; }
        string TargetPath { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }
    }

    internal class WshShortcut : IWshShortcut
    {
        private readonly string pathLink;

        public WshShortcut(string PathLink)
        {
            pathLink = PathLink;
        }

        public string Description { get; set; }
        public string TargetPath { get; set; }

        public void Save()
        {
            File.WriteAllLines(pathLink, new[] { TargetPath, Description });
        }
    }
}

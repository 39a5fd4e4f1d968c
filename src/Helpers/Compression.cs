using System.IO;
using System.IO.Compression;

namespace Helpers
{
    public static class Compression
    {
        public enum Overwrite
        {
            Always
        }

        /// <summary>
        /// Extracts every entry of a zip file into a folder, keeping the entries' folder structure.
        /// Unlike ZipFile.ExtractToDirectory, it replaces an existing file when overwrite is Always.
        /// </summary>
        /// <param name="sourceArchiveFileName">Path of the zip file</param>
        /// <param name="destinationDirectoryName">Folder to extract into, created when missing</param>
        /// <param name="overwrite">Whether existing files are replaced</param>
        public static void ImprovedExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName, Overwrite overwrite)
        {
            using (ZipArchive archive = ZipFile.OpenRead(sourceArchiveFileName))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string path = Path.Combine(destinationDirectoryName, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // An entry with no file name is a folder, created above.
                    if (entry.Name == "")
                        continue;
                    entry.ExtractToFile(path, overwrite == Overwrite.Always);
                }
            }
        }
    }
}

/*
 * Tests FileHelper and Compression against real files on disk, never mocks. Each test works inside
 * its own temporary folder under a new GUID name, which the constructor creates and Dispose
 * removes with everything in it. The tests check both successful results and what happens on
 * missing paths.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Helpers;
using InstallMe;
using Xunit;

namespace InstallMe.Tests
{
    public class FileHelperTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps tests from sharing or colliding with leftover files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public FileHelperTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            // Recursive delete, since tests leave files and subfolders behind.
            Directory.Delete(root, true);
        }

        [Fact]
        public void DeleteDirectoryRemovesTreeAndIgnoresMissingPath()
        {
            string tree = Path.Combine(root, "tree");
            Directory.CreateDirectory(Path.Combine(tree, "a", "b"));
            File.WriteAllText(Path.Combine(tree, "top.txt"), "x");
            File.WriteAllText(Path.Combine(tree, "a", "b", "deep.txt"), "x");

            FileHelper.DeleteDirectory(tree);
            // Passes only if DeleteDirectory does not throw on a folder that does not exist.
            FileHelper.DeleteDirectory(Path.Combine(root, "missing"));

            Assert.False(Directory.Exists(tree));
        }

        [Fact]
        public void MissingPathThrowsOnlyFromEmpty()
        {
            // Empty must throw on a missing folder, while DeleteFile below must not throw when the
            // file's folder is absent.
            Assert.Throws<DirectoryNotFoundException>(() => FileHelper.Empty(Path.Combine(root, "missing")));
            FileHelper.DeleteFile(Path.Combine(root, "missing", "file.txt"));
        }

        [Fact]
        public async Task DownloadFileAsyncCopiesSourceAndReportsFailure()
        {
            string source = Path.Combine(root, "source.bin");
            string local = Path.Combine(root, "local.bin");
            File.WriteAllText(source, "package");

            // A file URI lets the download run with no network.
            await FileHelper.DownloadFileAsync(new Uri(source).AbsoluteUri, local);

            Assert.Equal("package", File.ReadAllText(local));
            // A source that does not exist must surface as an exception, not as a silent empty
            // file.
            await Assert.ThrowsAnyAsync<Exception>(() =>
                FileHelper.DownloadFileAsync(new Uri(Path.Combine(root, "none.bin")).AbsoluteUri, local));
        }

        [Fact]
        public void CreateShortcutNamesTarget()
        {
            string link = Path.Combine(root, "TouchMe Engine.lnk");

            FileHelper.CreateShortcut(link, @"C:\TouchMe\TouchMe.exe", "DordaRia");

            Assert.Contains(@"C:\TouchMe\TouchMe.exe", File.ReadAllText(link));
        }

        [Fact]
        public void ImprovedExtractToDirectoryReplacesExistingFiles()
        {
            string zip = Path.Combine(root, "TouchMe.zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(archive.CreateEntry("TouchMe.exe").Open()))
                    writer.Write("new exe");
                using (var writer = new StreamWriter(archive.CreateEntry("data/settings.xml").Open()))
                    writer.Write("settings");
            }
            string target = Path.Combine(root, "install");
            Directory.CreateDirectory(target);
            // The old content is longer than "new exe", so leftover trailing bytes would show up
            // if the file were written over in place instead of replaced.
            File.WriteAllText(Path.Combine(target, "TouchMe.exe"), "old exe, longer than the new one");

            Compression.ImprovedExtractToDirectory(zip, target, Compression.Overwrite.Always);

            Assert.Equal("new exe", File.ReadAllText(Path.Combine(target, "TouchMe.exe")));
            // The nested entry checks that missing subfolders get created.
            Assert.Equal("settings", File.ReadAllText(Path.Combine(target, "data", "settings.xml")));
        }
    }
}

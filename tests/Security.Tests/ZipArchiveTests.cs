/*
 * Tests ZipArchive against real files: adding single files and filtered folders, listing entries,
 * extracting one entry, a wildcard set or all entries byte for byte, removing entries, and
 * password protection. Each test gets its own class instance, whose constructor creates a unique
 * folder under the temp path and whose Dispose deletes it recursively, so tests never share files.
 */
using System;
using System.IO;
using PFFileSystemObjects;
using Xunit;

namespace Security.Tests
{
    public class ZipArchiveTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ziptest" + Guid.NewGuid().ToString("N"));

        public ZipArchiveTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { Directory.Delete(_dir, true); }

        /// <summary>
        /// Writes text under the test folder, creating parent folders first, and returns the full
        /// path to hand to ZipArchive.
        /// </summary>
        private string Put(string relPath, string text)
        {
            string path = Path.Combine(_dir, relPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Compares whole file contents, so an extraction passes only if it reproduces the source
        /// bytes exactly.
        /// </summary>
        private void AssertSame(string source, string extracted)
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(_dir, source)), File.ReadAllBytes(Path.Combine(_dir, extracted)));
        }

        [Fact]
        public void AddsFilesAndFolders_ListsThem_ExtractsTheSameBytes_Removes()
        {
            ZipArchive zip = new ZipArchive(Path.Combine(_dir, "t.zip"));
            Assert.True(zip.AddFile(Put("a.txt", "alpha")));
            zip.AddFile(Put("b.bin", "bravo"), "renamed/b2.bin");
            Put("data/x.txt", "x-ray"); Put("data/y.log", "yankee"); Put("data/sub/z.txt", "zulu");
            // Recursive with a *.txt filter, so x.txt and sub/z.txt are added under a data prefix
            // and y.log is skipped.
            zip.AddFolder(Path.Combine(_dir, "data"), "*.txt", true);

            // Four entries: a.txt, renamed/b2.bin and the two .txt files from data.
            Assert.Equal(4, zip.Count);
            // The test does not rely on entry order, so names are sorted first.
            Assert.Equal(new[] { "a.txt", "data/sub/z.txt", "data/x.txt", "renamed/b2.bin" }, Sorted(zip.Entries));
            Assert.True(zip.Contains("data/sub/z.txt"));
            Assert.False(zip.Contains("data/y.log"));

            Assert.Equal(1, zip.Extract("renamed/b2.bin", Path.Combine(_dir, "b.out")));
            AssertSame("b.bin", "b.out");
            // Three entries end in .txt: a.txt, data/x.txt and data/sub/z.txt; their folders are
            // recreated under w.
            Assert.Equal(3, zip.ExtractWildcard(Path.Combine(_dir, "w"), "*.txt"));
            AssertSame("data/sub/z.txt", "w/data/sub/z.txt");
            Assert.False(File.Exists(Path.Combine(_dir, "w/renamed/b2.bin")));
            Assert.Equal(4, zip.ExtractAll(Path.Combine(_dir, "all")));
            AssertSame("a.txt", "all/a.txt");
            AssertSame("data/x.txt", "all/data/x.txt");
            AssertSame("b.bin", "all/renamed/b2.bin");

            // Remove returns how many entries it removed, so a second call for the same name gives
            // 0.
            Assert.Equal(1, zip.Remove("a.txt"));
            Assert.Equal(0, zip.Remove("a.txt"));
            // Reopening by FileName shows the removal reached the file on disk.
            Assert.Equal(3, new ZipArchive(zip.FileName).Count);
            Assert.False(zip.Contains("a.txt"));

            // AddFolderEx: each entry keeps the folder levels from the added folder down
            ZipArchive ex = new ZipArchive(Path.Combine(_dir, "ex.zip"));
            Assert.True(ex.AddFolderEx(Path.Combine(_dir, "data"), 1));
            // No filter applies here, so y.log is included.
            Assert.Equal(new[] { "data/sub/z.txt", "data/x.txt", "data/y.log" }, Sorted(ex.Entries));
            // A trailing separator must not change the level count.
            Assert.Equal(ZipArchive.GetNumberOfPathLevels(_dir), ZipArchive.GetNumberOfPathLevels(_dir + Path.DirectorySeparatorChar));
        }

        [Fact]
        public void PasswordArchive_ExtractsOnlyWithThePassword()
        {
            string file = Path.Combine(_dir, "p.zip");
            new ZipArchive(file, "s3cret").AddFile(Put("secret.txt", "classified"));

            // Extraction must throw without a password or with a wrong one; only the password used
            // when writing succeeds.
            Assert.ThrowsAny<Exception>(() => new ZipArchive(file).Extract("secret.txt", Path.Combine(_dir, "none.txt")));
            Assert.ThrowsAny<Exception>(() => new ZipArchive(file, "wrong").Extract("secret.txt", Path.Combine(_dir, "none.txt")));
            Assert.Equal(1, new ZipArchive(file, "s3cret").Extract("secret.txt", Path.Combine(_dir, "out.txt")));
            AssertSame("secret.txt", "out.txt");
        }

        /// <summary>
        /// Sorts in place and returns the same array; ordinal comparison keeps the order
        /// independent of culture.
        /// </summary>
        private static string[] Sorted(string[] names)
        {
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }
    }
}

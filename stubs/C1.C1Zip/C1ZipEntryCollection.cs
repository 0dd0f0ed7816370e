// Stand-in for the C1Zip component's C1ZipEntryCollection and C1ZipEntry (namespace C1.C1Zip), which no registry
// serves: the entries of a C1ZipFile, with only the members PFFileSystemObjects.ZipArchive calls. The zip work is
// DotNetZip's; entry names use '/' between folders.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Ionic.Zip;

namespace C1.C1Zip {
    public class C1ZipEntry {
        internal C1ZipEntry(string fileName) { FileName = fileName; }
        public string FileName { get; private set; }
    }

    public class C1ZipEntryCollection : IEnumerable<C1ZipEntry> {
        private C1ZipFile _owner;

        internal C1ZipEntryCollection(C1ZipFile owner) { _owner = owner; }

        public int Count { get { return List().Count; } }
        public C1ZipEntry this[int index] { get { return List()[index]; } }
        public IEnumerator<C1ZipEntry> GetEnumerator() { return List().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public bool Contains(string entryName) {
            using (ZipFile z = _owner.Open()) { return z.ContainsEntry(Name(entryName)); }
        }

        /// <summary>Adds a file under its own name.</summary>
        public void Add(string fileName) { Add(fileName, 0); }
        /// <summary>Adds a file under its name and the last pathLevel folders of its path.</summary>
        public void Add(string fileName, int pathLevel) {
            Put(new[] { fileName }, new[] { LevelName(fileName, pathLevel) });
        }
        public void Add(string fileName, string entryName) { Put(new[] { fileName }, new[] { entryName }); }
        public void Add(string[] fileNames) {
            string[] names = new string[fileNames.Length];
            for (int i = 0; i < names.Length; i++) { names[i] = LevelName(fileNames[i], 0); }
            Put(fileNames, names);
        }

        public void AddFolder(string folderName) { AddFolder(folderName, "*", true); }
        public void AddFolder(string folderName, string searchPattern) { AddFolder(folderName, searchPattern, true); }
        /// <summary>Adds the folder's matching files, named from the folder's own name down.</summary>
        public void AddFolder(string folderName, string searchPattern, bool includeSubFolders) {
            string root = Path.GetFullPath(folderName).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string[] files = Directory.GetFiles(root, searchPattern, includeSubFolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            string[] names = new string[files.Length];
            for (int i = 0; i < files.Length; i++) { names[i] = Path.GetFileName(root) + "/" + files[i].Substring(root.Length + 1); }
            Put(files, names);
        }

        /// <summary>Extracts an entry beside the archive file, under the entry's name.</summary>
        public void Extract(string entryName) {
            Extract(entryName, Path.Combine(Path.GetDirectoryName(_owner.FileName), Name(entryName)));
        }
        public void Extract(string entryName, string destFileName) {
            using (ZipFile z = _owner.Open()) { Write(z[Name(entryName)], destFileName); }
        }
        public void ExtractFolder(string destinationFolder) {
            using (ZipFile z = _owner.Open()) {
                foreach (ZipEntry e in z) {
                    if (!e.IsDirectory) { Write(e, Path.Combine(destinationFolder, e.FileName)); }
                }
            }
        }

        public void Remove(string entryName) {
            using (ZipFile z = _owner.Open()) { z.RemoveEntry(Name(entryName)); z.Save(); }
        }

        private List<C1ZipEntry> List() {
            List<C1ZipEntry> list = new List<C1ZipEntry>();
            using (ZipFile z = _owner.Open()) {
                foreach (ZipEntry e in z) { list.Add(new C1ZipEntry(e.FileName)); }
            }
            return list;
        }

        /// <summary>Adds each file under the name beside it (replacing an entry of that name) and saves once.</summary>
        private void Put(string[] fileNames, string[] entryNames) {
            using (ZipFile z = _owner.Open()) {
                for (int i = 0; i < fileNames.Length; i++) {
                    string name = Name(entryNames[i]);
                    if (z.ContainsEntry(name)) { z.RemoveEntry(name); }
                    z.AddEntry(name, File.ReadAllBytes(fileNames[i])).LastModified = File.GetLastWriteTime(fileNames[i]);
                }
                z.Save();
            }
        }

        private void Write(ZipEntry e, string destFileName) {
            MemoryStream data = new MemoryStream();
            e.ExtractWithPassword(data, _owner.Password);
            if (File.Exists(destFileName)) {
                FileAttributes a = File.GetAttributes(destFileName);
                if (((a & FileAttributes.Hidden) != 0 && !_owner.OverwriteHidden) || ((a & FileAttributes.ReadOnly) != 0 && !_owner.OverwriteReadOnly)
                    || ((a & FileAttributes.System) != 0 && !_owner.OverwriteSystem)) {
                    throw new IOException("Won't overwrite " + destFileName + " (" + a + ").");
                }
                File.SetAttributes(destFileName, FileAttributes.Normal);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destFileName)));
            File.WriteAllBytes(destFileName, data.ToArray());
            File.SetLastWriteTime(destFileName, e.LastModified);
        }

        private static string Name(string entryName) { return entryName.Replace('\\', '/'); }

        private static string LevelName(string fileName, int pathLevel) {
            string[] parts = Path.GetFullPath(fileName).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            int n = System.Math.Min(pathLevel + 1, parts.Length - 1);
            return string.Join("/", parts, parts.Length - n, n);
        }
    }
}

// Stand-in for the C1Zip component's C1ZipFile and ZipCompressionLevel (namespace C1.C1Zip), which no registry serves:
// the zip archive on disk that PFFileSystemObjects.ZipArchive wraps. Written from ZipArchive's calls; the zip format,
// passwords included, is left to the DotNetZip package. Each change is saved to the file at once.
using System.IO;
using System.Text;
using Ionic.Zip;

namespace C1.C1Zip {
    public enum ZipCompressionLevel { None, Fastest, Default, Best }

    public class C1ZipFile {
        private static readonly Ionic.Zlib.CompressionLevel[] _levels = {
            Ionic.Zlib.CompressionLevel.None, Ionic.Zlib.CompressionLevel.BestSpeed,
            Ionic.Zlib.CompressionLevel.Default, Ionic.Zlib.CompressionLevel.BestCompression };
        private string _fileName;
        private C1ZipEntryCollection _entries;

        public C1ZipFile(string fileName) {
            _fileName = Path.GetFullPath(fileName);
            _entries = new C1ZipEntryCollection(this);
        }

        public string FileName { get { return _fileName; } }
        public C1ZipEntryCollection Entries { get { return _entries; } }
        public string Password { get; set; }
        public ZipCompressionLevel CompressionLevel { get; set; } = ZipCompressionLevel.Default;
        public int MemoryThreshold { get; set; }
        public bool OverwriteHidden { get; set; }
        public bool OverwriteReadOnly { get; set; }
        public bool OverwriteSystem { get; set; }
        public string TempFileName { get; set; }
        public bool UseUtf8Encoding { get; set; }

        public string Comment {
            get { using (ZipFile z = Open()) { return z.Comment; } }
            set { using (ZipFile z = Open()) { z.Comment = value; z.Save(); } }
        }

        /// <summary>
        /// Opens the archive as it stands on disk (an empty one while the file is not there yet),
        /// set so that entries added to it take this file's password, compression level and encoding.
        /// </summary>
        internal ZipFile Open() {
            Encoding enc = UseUtf8Encoding ? Encoding.UTF8 : ZipFile.DefaultEncoding;
            ZipFile z = File.Exists(_fileName) ? ZipFile.Read(_fileName, new ReadOptions { Encoding = enc }) : new ZipFile(_fileName);
            z.AlternateEncoding = enc;
            z.AlternateEncodingUsage = UseUtf8Encoding ? ZipOption.Always : ZipOption.Never;
            z.Password = Password;
            z.CompressionLevel = _levels[(int)CompressionLevel];
            if (!string.IsNullOrEmpty(TempFileName)) { z.TempFileFolder = Path.GetDirectoryName(Path.GetFullPath(TempFileName)); }
            return z;
        }
    }
}

using System;
using System.IO;
using System.Text;

namespace CalvoRia.Tar
{
    /// <summary>
    /// One entry of a tar archive: a file or folder on disk to be written, or a header read back.
    /// The 512-byte header is laid out from the field widths of TarConstants.
    /// </summary>
    internal class TarEntry : TarConstants
    {
        /// <summary>
        /// Size of a header block, and the unit to which entry data is padded.
        /// </summary>
        internal const int BLOCKSIZE = 512;

        private static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private FileInfo _file;
        private string _name;
        private long _size;
        private DateTime _modTime;
        private byte _typeFlag;

        /// <summary>
        /// An entry for a file or folder on disk, named after it without its path.
        /// A folder is written with all its contents beneath it.
        /// </summary>
        public TarEntry(FileInfo file) : this(file, string.Empty)
        {
        }

        /// <summary>
        /// An entry for a file or folder inside a folder entry named parentName ("folder/").
        /// </summary>
        internal TarEntry(FileInfo file, string parentName)
        {
            _file = file;
            _modTime = file.LastWriteTimeUtc;
            _typeFlag = (file.Attributes & FileAttributes.Directory) == FileAttributes.Directory ? LF_DIR : LF_NORMAL;
            _name = parentName + Path.GetFileName(file.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (IsDirectory)
                _name += "/";
            else
                _size = file.Length;
        }

        /// <summary>
        /// A meta entry such as the GNU long name entry.
        /// </summary>
        internal TarEntry(string name, long size, byte typeFlag)
        {
            _name = name;
            _size = size;
            _typeFlag = typeFlag;
            _modTime = _epoch;
        }

        /// <summary>
        /// An entry read from a header block.
        /// </summary>
        internal TarEntry(byte[] header)
        {
            int off = NAMELEN;
            _name = ReadString(header, 0, NAMELEN);
            off += MODELEN + UIDLEN + GIDLEN;
            _size = ReadNumber(header, off, SIZELEN);
            off += SIZELEN;
            _modTime = _epoch.AddSeconds(ReadNumber(header, off, MODTIMELEN));
            off += MODTIMELEN;
            off += CHKSUMLEN;
            _typeFlag = header[off];
            off += 1 + NAMELEN;
            // Only the POSIX ustar form has a name prefix; the GNU form keeps other fields there.
            if (ReadString(header, off, MAGICLEN) == TMAGIC)
            {
                string prefix = ReadString(header, off + MAGICLEN + UNAMELEN + GNAMELEN + DEVLEN + DEVLEN, 155);
                if (prefix.Length > 0)
                    _name = prefix + "/" + _name;
            }
        }

        #region Properties

        /// <summary>
        /// The name in the archive, folders separated by '/', a folder ending with '/'.
        /// </summary>
        public string FileName
        {
            get { return _name; }
            internal set { _name = value; }
        }

        /// <summary>
        /// The last modification time (UTC).
        /// </summary>
        public DateTime getModTime()
        {
            return _modTime;
        }

        internal FileInfo File
        {
            get { return _file; }
        }

        internal long Size
        {
            get { return _size; }
        }

        internal byte TypeFlag
        {
            get { return _typeFlag; }
        }

        internal bool IsDirectory
        {
            get { return _typeFlag == LF_DIR || (IsFile && _name.EndsWith("/")); }
        }

        /// <summary>
        /// A regular file: '0', or NUL in old archives.
        /// </summary>
        internal bool IsFile
        {
            get { return _typeFlag == LF_NORMAL || _typeFlag == 0; }
        }

        #endregion

        #region Header

        /// <summary>
        /// Builds the header block in the GNU form; a name longer than NAMELEN is cut here and
        /// goes in full into a GNU long name entry written before it.
        /// </summary>
        internal byte[] GetHeader()
        {
            byte[] header = new byte[BLOCKSIZE];
            int off = NAMELEN;
            WriteString(header, 0, NAMELEN, _name);
            WriteNumber(header, off, MODELEN, IsDirectory ? 0x1ED : 0x1A4); // 0755, 0644
            off += MODELEN;
            WriteNumber(header, off, UIDLEN, 0);
            off += UIDLEN;
            WriteNumber(header, off, GIDLEN, 0);
            off += GIDLEN;
            WriteNumber(header, off, SIZELEN, _size);
            off += SIZELEN;
            WriteNumber(header, off, MODTIMELEN, (long)(_modTime - _epoch).TotalSeconds);
            off += MODTIMELEN;
            int chksumOffset = off;
            off += CHKSUMLEN;
            header[off] = _typeFlag;
            off += 1 + NAMELEN;
            WriteString(header, off, MAGICLEN, GNU_TMAGIC);
            // The checksum is six octal digits, a NUL and a space.
            WriteString(header, chksumOffset, CHKSUMLEN, Convert.ToString(Checksum(header), 8).PadLeft(CHKSUMLEN - 2, '0') + "\0 ");
            return header;
        }

        /// <summary>
        /// Sum of the header bytes, the checksum field counted as spaces.
        /// </summary>
        private long Checksum(byte[] header)
        {
            int chksumOffset = NAMELEN + MODELEN + UIDLEN + GIDLEN + SIZELEN + MODTIMELEN;
            long sum = 0;
            for (int i = 0; i < BLOCKSIZE; i++)
                sum += (i >= chksumOffset && i < chksumOffset + CHKSUMLEN) ? (byte)' ' : header[i];
            return sum;
        }

        private static string ReadString(byte[] header, int offset, int length)
        {
            int end = Array.IndexOf(header, (byte)0, offset, length);
            return Encoding.UTF8.GetString(header, offset, (end < 0 ? offset + length : end) - offset);
        }

        private static void WriteString(byte[] header, int offset, int length, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            Array.Copy(bytes, 0, header, offset, Math.Min(bytes.Length, length));
        }

        /// <summary>
        /// Reads an octal field.
        /// </summary>
        private static long ReadNumber(byte[] header, int offset, int length)
        {
            long value = 0;
            int pos = offset;
            while (pos < offset + length && header[pos] == ' ')
                pos++;
            for (; pos < offset + length && header[pos] >= '0' && header[pos] <= '7'; pos++)
                value = (value << 3) + (header[pos] - '0');
            return value;
        }

        /// <summary>
        /// Writes a zero-padded octal field ending in NUL.
        /// </summary>
        private static void WriteNumber(byte[] header, int offset, int length, long value)
        {
            WriteString(header, offset, length, Convert.ToString(value, 8).PadLeft(length - 1, '0'));
        }

        #endregion
    }
}

using System;
using System.IO;
using System.Text;

namespace CalvoRia.Tar
{
    /// <summary>
    /// Writes files and folders into a tar archive (GNU form, long names in GNU long name entries).
    /// </summary>
    internal class TarWriter
    {
        private Stream _out;

        /// <summary>
        /// The writer owns the stream: close() ends the archive and closes it.
        /// </summary>
        public TarWriter(Stream output)
        {
            _out = output;
        }

        /// <summary>
        /// Writes the entry's file, or its folder with every file and folder beneath it, the names
        /// of those relative to the folder's parent ("folder/sub/file.txt").
        /// </summary>
        public void writeFileEntry(TarEntry entry)
        {
            byte[] name = Encoding.UTF8.GetBytes(entry.FileName);
            if (name.Length > TarConstants.NAMELEN)
            {
                _out.Write(new TarEntry(TarConstants.GNU_LONGLINK, name.Length + 1, TarConstants.LF_GNUTYPE_LONGNAME).GetHeader(), 0, TarEntry.BLOCKSIZE);
                _out.Write(name, 0, name.Length);
                Pad(name.Length);
            }
            _out.Write(entry.GetHeader(), 0, TarEntry.BLOCKSIZE);
            if (entry.IsDirectory)
            {
                foreach (FileSystemInfo child in new DirectoryInfo(entry.File.FullName).GetFileSystemInfos())
                    writeFileEntry(new TarEntry(new FileInfo(child.FullName), entry.FileName));
                return;
            }
            // No more than the size in the header is written, even if the file grew meanwhile.
            byte[] buffer = new byte[1 << 16];
            long left = entry.Size;
            using (Stream input = entry.File.OpenRead())
            {
                int count;
                while (left > 0 && (count = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0)
                {
                    _out.Write(buffer, 0, count);
                    left -= count;
                }
            }
            Pad(entry.Size);
        }

        /// <summary>
        /// Writes the two zero blocks that end the archive and closes the stream.
        /// </summary>
        public void close()
        {
            _out.Write(new byte[2 * TarEntry.BLOCKSIZE], 0, 2 * TarEntry.BLOCKSIZE);
            _out.Close();
        }

        /// <summary>
        /// Fills the last block of data of the given length with zeros.
        /// </summary>
        private void Pad(long length)
        {
            int rest = (int)(length % TarEntry.BLOCKSIZE);
            if (rest > 0)
                _out.Write(new byte[TarEntry.BLOCKSIZE - rest], 0, TarEntry.BLOCKSIZE - rest);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CalvoRia.Tar
{
    /// <summary>
    /// Reads the entries of a tar archive (POSIX ustar or GNU form, GNU long names) from a stream.
    /// </summary>
    internal class TarReader
    {
        private Stream _in;
        private TarEntry _current;
        private long _dataLeft;
        private long _padLeft;
        private byte[] _block = new byte[TarEntry.BLOCKSIZE];

        /// <summary>
        /// The stream is read only; it is not closed here.
        /// </summary>
        public TarReader(Stream input)
        {
            _in = input;
        }

        /// <summary>
        /// The entry MoveNext moved to.
        /// </summary>
        public TarEntry Current
        {
            get { return _current; }
        }

        /// <summary>
        /// Moves to the next entry, skipping what is left of the current one's data; false at the end.
        /// GNU long name entries give their name to the entry that follows and are not returned.
        /// </summary>
        public bool MoveNext()
        {
            string longName = null;
            _current = null;
            Skip();
            while (ReadBlock())
            {
                TarEntry entry = new TarEntry(_block);
                _dataLeft = entry.Size;
                _padLeft = (TarEntry.BLOCKSIZE - entry.Size % TarEntry.BLOCKSIZE) % TarEntry.BLOCKSIZE;
                if (entry.TypeFlag == TarConstants.LF_GNUTYPE_LONGNAME)
                {
                    MemoryStream name = new MemoryStream();
                    CopyData(name);
                    longName = Encoding.UTF8.GetString(name.ToArray()).TrimEnd('\0');
                    Skip();
                    continue;
                }
                if (longName != null)
                    entry.FileName = longName;
                _current = entry;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Extracts every folder and file into folderName, folders from the archive names created
        /// beneath it, file times restored. Returns the paths of the files written.
        /// </summary>
        public string[] ExtractAll(string folderName)
        {
            List<string> files = new List<string>();
            while (MoveNext())
            {
                string path = Path.Combine(folderName, _current.FileName.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar));
                if (_current.IsDirectory)
                {
                    Directory.CreateDirectory(path);
                }
                else if (_current.IsFile)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (Stream fOut = File.Create(path))
                    {
                        CopyData(fOut);
                    }
                    File.SetLastWriteTimeUtc(path, _current.getModTime());
                    files.Add(path);
                }
            }
            return files.ToArray();
        }

        /// <summary>
        /// Copies the data of the current entry that is not yet read to output.
        /// </summary>
        private void CopyData(Stream output)
        {
            byte[] buffer = new byte[1 << 16];
            while (_dataLeft > 0)
            {
                int count = _in.Read(buffer, 0, (int)Math.Min(buffer.Length, _dataLeft));
                if (count <= 0)
                    throw new EndOfStreamException("The tar data ends inside an entry.");
                output.Write(buffer, 0, count);
                _dataLeft -= count;
            }
        }

        /// <summary>
        /// Skips the rest of the current entry's data and the padding of its last block.
        /// </summary>
        private void Skip()
        {
            _dataLeft += _padLeft;
            _padLeft = 0;
            CopyData(Stream.Null);
        }

        /// <summary>
        /// Reads the next header block; false at the end of the stream or at a zero block.
        /// </summary>
        private bool ReadBlock()
        {
            int read = 0, count;
            while (read < _block.Length && (count = _in.Read(_block, read, _block.Length - read)) > 0)
                read += count;
            if (read == 0)
                return false;
            if (read < _block.Length)
                throw new EndOfStreamException("The tar data ends inside a header.");
            return Array.Exists(_block, b => b != 0);
        }
    }
}

/*
 * Read-only record of one entry listed from an OpenPGP message: its name, modification time and
 * whether it is a directory, set only by the internal constructors.
 */
using System;
using CalvoRia.Pgp.Logging;

namespace CalvoRia.Pgp.Inspect
{
	/// <summary>
	/// This class represents the information for a file or directory within an OpenPGP message.
	/// </summary>
    [Serializable]
    public class ContentItem
    {
        internal String fileName;
        internal DateTime modificationDate;
        internal Boolean directory;

        /// <summary>
        /// Defaults the directory flag to false; PGPInspectLib builds items only through this
        /// overload, so the items it returns always report IsDirectory as false.
        /// </summary>
        internal ContentItem(String fileName, DateTime modificationDate)
            : this(fileName, modificationDate, false)
        {
           
        }

        internal ContentItem(String fileName, DateTime modificationDate, Boolean directory)
        {
            this.fileName = fileName;
            this.modificationDate = modificationDate;
            this.directory = directory;
        }

		public String FileName
		{
			get
			{
				return this.fileName;
			}
		}

		public DateTime ModificationTime
		{
			get
			{
				return this.modificationDate;
			}
		}

		public Boolean IsDirectory
		{
			get
			{
				return this.directory;
			}
		}
	}
}

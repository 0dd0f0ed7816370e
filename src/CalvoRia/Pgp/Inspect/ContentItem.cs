using System;

namespace CalvoRia.Pgp.Inspect
{
	// Class which is used as an object in the array returned when listing the contents of OpenPGP data.
	[Serializable()]
	public class ContentItem
	{
		/// <summary>
		/// Fields are internal so only this library builds items; the public surface is read-only.
		/// </summary>
		internal string fileName;
		internal DateTime modificationDate;
		internal bool directory;

		internal ContentItem(String fileName, DateTime modificationDate) : this(fileName, modificationDate, false)
		{
		}

		/// <summary>
		/// directory defaults to false through the shorter constructor, which every shown caller
		/// uses.
		/// </summary>
		internal ContentItem(String fileName, DateTime modificationDate, bool directory)
		{
			this.fileName = fileName;
			this.modificationDate = modificationDate;
			this.directory = directory;
		}

		public String FileName 
		{
			get 
			{
				return fileName;
			}
		}

		/// <summary>
		/// For archive entries this is the entry's own time; otherwise it is the literal packet's
		/// modification time.
		/// </summary>
		public DateTime ModificationTime 
		{
			get 
			{
				return modificationDate;
			}
		}

		public bool IsDirectory 
		{
			get 
			{
				return directory;
			}
		}
	}
}

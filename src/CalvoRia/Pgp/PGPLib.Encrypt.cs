/*
 * Encrypts files, folders, strings and streams with OpenPGP, either for recipients' public keys or
 * with a passphrase (the PBE methods). Most overloads only turn paths, streams or key-store
 * lookups into FileInfo, PgpPublicKey or PgpPublicKeyRing arrays, then forward to
 * InternalEncryptFile, InternalEncryptString, InternalEncryptStream or EncryptStreamPBE. When
 * several files or a directory are given, they are first packed into a tar file in the system temp
 * folder, named after the output file. That tar is encrypted in place of the originals and deleted
 * in a finally block. These bundling paths also switch the shared ContentType property to Binary
 * for the call and restore the caller's value afterwards, so concurrent calls on one instance
 * would see each other's setting.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using CalvoRia.BC;
using CalvoRia.Tar;
using Org.BouncyCastle.Bcpg.OpenPgp;
namespace CalvoRia.Pgp;

public partial class PGPLib
{
	/// <summary>
	/// Converts both paths to FileInfo and forwards them; a null path fails in the FileInfo
	/// constructor before any check of this class runs.
	/// </summary>
	public void EncryptFilePBE(string dataFileName, string passphrase, string outputFileName, bool asciiArmor)
	{
		EncryptFilePBE(new FileInfo(dataFileName), passphrase, new FileInfo(outputFileName), asciiArmor);
	}

	/// <summary>
	/// Passes withIntegrityCheck as false, so the output carries no integrity check unless the
	/// five-argument overload is called.
	/// </summary>
	public void EncryptFilePBE(FileInfo dataFile, string passphrase, FileInfo outputFile, bool asciiArmor)
	{
		EncryptFilePBE(dataFile, passphrase, outputFile, asciiArmor, withIntegrityCheck: false);
	}

	public void EncryptFilePBE(string dataFileName, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
	{
		EncryptFilePBE(new FileInfo(dataFileName), passphrase, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
	}

	/// <summary>
	/// Passphrase encryption of one file or one directory. The output argument is checked before
	/// the data argument, so when both are null the exception names outputFile. A directory is
	/// packed into a temp tar whose name comes from the output file: output "backup.pgp" gives
	/// "backup.tar" in the temp folder.
	/// </summary>
	public void EncryptFilePBE(FileInfo dataFile, string passphrase, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
	{
		if (outputFile == null)
		{
			throw new ArgumentNullException("outputFile");
		}
		if (dataFile == null)
		{
			throw new ArgumentNullException("dataFile");
		}
		FileInfo fileInfo = dataFile;
		// A FileInfo can point at a directory path; the Directory attribute flag is what tells a
		// folder from a plain file here.
		if ((dataFile.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
		{
			string tempTarPath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");
			FileInfo tempTarFile = new FileInfo(tempTarPath);
			// The TarEntry is built from the directory itself, and the writer is closed before the
			// tar is reopened for reading below.
			TarWriter tarWriter = new TarWriter(tempTarFile.Create());
			tarWriter.writeFileEntry(new TarEntry(dataFile));
			tarWriter.close();
			fileInfo = tempTarFile;
		}
		// The using declarations end with the try block, so both streams are closed before the
		// finally block runs and the temp tar can be deleted.
		try
		{
			using Stream dataStream = fileInfo.OpenRead();
			using Stream output = outputFile.Create();
			// fileInfo.Name becomes the name stored inside the encrypted data: the data file's own
			// name, or the temp tar's name for a folder.
			EncryptStreamPBE(dataStream, fileInfo.Name, passphrase, output, asciiArmor, withIntegrityCheck);
		}
		finally
		{
			// The temp tar of a folder is removed even when encryption throws.
			if (fileInfo != dataFile)
			{
				fileInfo.Delete();
			}
		}
	}

	/// <summary>
	/// Only an alias; EncryptFilePBE already detects a directory and tars it.
	/// </summary>
	public void EncryptFolderPBE(FileInfo folder, string passphrase, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
	{
		EncryptFilePBE(folder, passphrase, outputFile, asciiArmor, withIntegrityCheck);
	}

	/// <summary>
	/// Defaults both flags to false: binary output and no integrity check.
	/// </summary>
	public void EncryptFile(FileInfo dataFile, FileInfo publicKeyFile, FileInfo outputFile)
	{
		EncryptFile(dataFile, publicKeyFile, outputFile, asciiArmor: false, withIntegrityCheck: false);
	}

	public void EncryptFile(string dataFile, string publicKeyFile, string outputFile, bool asciiArmor)
	{
		EncryptFile(dataFile, publicKeyFile, outputFile, asciiArmor, withIntegrityCheck: false);
	}

	public void EncryptFile(FileInfo dataFile, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor)
	{
		EncryptFile(dataFile, publicKeyFile, outputFile, asciiArmor, withIntegrityCheck: false);
	}

	public void EncryptFile(string dataFile, string publicKeyFile, string outputFile)
	{
		EncryptFile(dataFile, publicKeyFile, outputFile, asciiArmor: false, withIntegrityCheck: false);
	}

	/// <summary>
	/// Null checks happen here, before both files are wrapped in one-element arrays for
	/// EncryptFiles; with a single data file EncryptFiles builds no tar.
	/// </summary>
	public void EncryptFile(FileInfo dataFile, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
	{
		if (dataFile == null)
		{
			throw new ArgumentNullException("dataFile");
		}
		if (publicKeyFile == null)
		{
			throw new ArgumentNullException("publicKeyFile");
		}
		if (outputFile == null)
		{
			throw new ArgumentNullException("outputFile");
		}
		EncryptFiles(new FileInfo[1] { dataFile }, new FileInfo[1] { publicKeyFile }, outputFile, asciiArmor, withIntegrityCheck);
	}

	/// <summary>
	/// Encrypts one or more files for a set of public key files. An empty data array throws, but
	/// the key array is not checked here. One file is encrypted as it is, with the current
	/// ContentType. Two or more are bundled into one temp tar named after the output file, e.g.
	/// three files and output "out.gpg" give "out.tar", and that tar is encrypted as binary.
	/// </summary>
	public void EncryptFiles(FileInfo[] dataFiles, FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
	{
		if (dataFiles.Length == 0)
		{
			throw new ArgumentException("Please specify at least one file to be encrypted.");
		}
		bool isTarBundle = false;
		FileInfo fileInfo = dataFiles[0];
		FileInfo tempTarFile = null;
		if (dataFiles.Length > 1)
		{
			isTarBundle = true;
			// outputFile.Name is read only on this multi-file path, so a null outputFile throws
			// here only when bundling.
			string tempTarPath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");
			tempTarFile = new FileInfo(tempTarPath);
			TarWriter tarWriter = new TarWriter(tempTarFile.Create());
			FileInfo[] filesToBundle = dataFiles;
			foreach (FileInfo dataFile in filesToBundle)
			{
				tarWriter.writeFileEntry(new TarEntry(dataFile));
			}
			tarWriter.close();
			fileInfo = tempTarFile;
		}
		// The caller's ContentType is saved so the temporary Binary setting below never outlives
		// this call, even when encryption throws.
		ContentDataType contentType = ContentType;
		try
		{
			if (isTarBundle)
			{
				ContentType = ContentDataType.Binary;
			}
			// isTarBundle is passed on together with whichever file was chosen as input, the
			// original or the temp tar.
			InternalEncryptFile(fileInfo, publicKeyFiles, outputFile, asciiArmor, withIntegrityCheck, isTarBundle);
		}
		finally
		{
			ContentType = contentType;
			// The temp tar is removed even when encryption throws; for a single file tempTarFile
			// stays null, so the caller's own file is never deleted.
			if (tempTarFile != null)
			{
				tempTarFile.Delete();
			}
		}
	}

	/// <summary>
	/// Converts the key paths and then the data paths to FileInfo arrays, keeping their order, and
	/// delegates; the empty-data check happens in the callee.
	/// </summary>
	public void EncryptFiles(string[] dataFiles, string[] publicKeyFiles, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
	{
		IList list = BaseLib.CreateArrayList();
		string[] paths = publicKeyFiles;
		foreach (string pathname in paths)
		{
			FileInfo value = new FileInfo(pathname);
			list.Add(value);
		}
		FileInfo[] publicKeyFileInfos = BaseLib.ToArray<FileInfo>(list);
		IList dataFileList = BaseLib.CreateArrayList();
		paths = dataFiles;
		foreach (string dataFilePath in paths)
		{
			dataFileList.Add(new FileInfo(dataFilePath));
		}
		FileInfo[] dataFileInfos = BaseLib.ToArray<FileInfo>(dataFileList);
		EncryptFiles(dataFileInfos, publicKeyFileInfos, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
	}

	/// <summary>
	/// Same flow as the FileInfo overload, but each recipient is looked up in the key store by user
	/// id. The empty-data check comes first, so no key-store lookup happens when there is nothing
	/// to encrypt.
	/// </summary>
	public void EncryptFiles(string[] dataFiles, KeyStore keyStore, string[] recipientUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
	{
		if (dataFiles.Length == 0)
		{
			throw new ArgumentException("Please specify at least one file to be encrypted.");
		}
		IList list = BaseLib.CreateArrayList();
		string[] array = recipientUserIds;
		foreach (string userId in array)
		{
			// Each key-ring stream is disposed in the finally block below, also when reading the
			// encryption key from it throws.
			Stream stream = createPublicRingStream(keyStore, userId);
			try
			{
				PgpPublicKey value = ReadPublicKeyForEncryption(stream);
				list.Add(value);
			}
			finally
			{
				stream.Dispose();
			}
		}
		PgpPublicKey[] publicKeyFiles = BaseLib.ToArray<PgpPublicKey>(list);
		IList dataFileList = BaseLib.CreateArrayList();
		array = dataFiles;
		foreach (string pathname in array)
		{
			dataFileList.Add(new FileInfo(pathname));
		}
		FileInfo[] dataFileInfos = BaseLib.ToArray<FileInfo>(dataFileList);
		// From here on, tar bundling, the ContentType switch and cleanup follow the same pattern
		// as the FileInfo-based EncryptFiles.
		bool isTarBundle = false;
		FileInfo fileInfo = dataFileInfos[0];
		FileInfo tempTarFile = null;
		if (dataFiles.Length > 1)
		{
			isTarBundle = true;
			string tempTarPath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFileName) + ".tar");
			tempTarFile = new FileInfo(tempTarPath);
			TarWriter tarWriter = new TarWriter(tempTarFile.Create());
			FileInfo[] filesToBundle = dataFileInfos;
			foreach (FileInfo dataFile in filesToBundle)
			{
				tarWriter.writeFileEntry(new TarEntry(dataFile));
			}
			tarWriter.close();
			fileInfo = tempTarFile;
		}
		ContentDataType contentType = ContentType;
		try
		{
			if (isTarBundle)
			{
				ContentType = ContentDataType.Binary;
			}
			// The output FileInfo is created inside the try, so the temp tar is still removed if
			// creating it or encrypting fails.
			FileInfo outputFile = new FileInfo(outputFileName);
			InternalEncryptFile(fileInfo, publicKeyFiles, outputFile, asciiArmor, withIntegrityCheck, isTarBundle);
		}
		finally
		{
			ContentType = contentType;
			if (tempTarFile != null)
			{
				tempTarFile.Delete();
			}
		}
	}

	/// <summary>
	/// Matches the user-id overload above, except that each recipient's key ring is found by key
	/// id.
	/// </summary>
	public void EncryptFiles(string[] dataFiles, KeyStore keyStore, long[] recipientKeyIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
	{
		if (dataFiles.Length == 0)
		{
			throw new ArgumentException("Please specify at least one file to be encrypted.");
		}
		IList list = BaseLib.CreateArrayList();
		long[] keyIds = recipientKeyIds;
		for (int i = 0; i < keyIds.Length; i++)
		{
			long recipientKeyId = keyIds[i];
			Stream stream = createPublicRingStream(keyStore, recipientKeyId);
			try
			{
				PgpPublicKey value = ReadPublicKeyForEncryption(stream);
				list.Add(value);
			}
			finally
			{
				stream.Dispose();
			}
		}
		PgpPublicKey[] publicKeyFiles = BaseLib.ToArray<PgpPublicKey>(list);
		IList dataFileList = BaseLib.CreateArrayList();
		string[] dataFilePaths = dataFiles;
		foreach (string pathname in dataFilePaths)
		{
			dataFileList.Add(new FileInfo(pathname));
		}
		FileInfo[] dataFileInfos = BaseLib.ToArray<FileInfo>(dataFileList);
		bool isTarBundle = false;
		FileInfo fileInfo = dataFileInfos[0];
		FileInfo tempTarFile = null;
		if (dataFiles.Length > 1)
		{
			isTarBundle = true;
			string tempTarPath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFileName) + ".tar");
			tempTarFile = new FileInfo(tempTarPath);
			TarWriter tarWriter = new TarWriter(tempTarFile.Create());
			FileInfo[] filesToBundle = dataFileInfos;
			foreach (FileInfo dataFile in filesToBundle)
			{
				tarWriter.writeFileEntry(new TarEntry(dataFile));
			}
			tarWriter.close();
			fileInfo = tempTarFile;
		}
		ContentDataType contentType = ContentType;
		try
		{
			if (isTarBundle)
			{
				ContentType = ContentDataType.Binary;
			}
			FileInfo outputFile = new FileInfo(outputFileName);
			InternalEncryptFile(fileInfo, publicKeyFiles, outputFile, asciiArmor, withIntegrityCheck, isTarBundle);
		}
		finally
		{
			ContentType = contentType;
			if (tempTarFile != null)
			{
				tempTarFile.Delete();
			}
		}
	}

	public void EncryptFile(string dataFileName, string publicKeyFileName, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
	{
		EncryptFile(new FileInfo(dataFileName), new FileInfo(publicKeyFileName), new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
	}

	/// <summary>
	/// Sets withIntegrityCheck to false before converting the three paths to FileInfo.
	/// </summary>
	public void EncryptFolder(string folderName, string publicKeyFileName, string outputFileName, bool asciiArmor)
	{
		bool withIntegrityCheck = false;
		EncryptFolder(new FileInfo(folderName), new FileInfo(publicKeyFileName), new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
	}

	public void EncryptFolder(string folderName, string publicKeyFileName, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
	{
		EncryptFolder(new FileInfo(folderName), new FileInfo(publicKeyFileName), new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
	}

	public void EncryptFolder(FileInfo folder, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor)
	{
		EncryptFolder(folder, publicKeyFile, outputFile, asciiArmor, withIntegrityCheck: false);
	}

	/// <summary>
	/// Encrypts a folder for one public key. A directory is tarred into the temp folder under the
	/// output file's base name; a plain file is encrypted as it is.
	/// </summary>
	public void EncryptFolder(FileInfo folder, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
	{
		if (folder == null)
		{
			throw new ArgumentNullException("folder");
		}
		if (publicKeyFile == null)
		{
			throw new ArgumentNullException("publicKeyFile");
		}
		if (outputFile == null)
		{
			throw new ArgumentNullException("outputFile");
		}
		bool isTarBundle = false;
		FileInfo fileInfo = folder;
		// A plain file passed as a folder is encrypted directly; isTarBundle stays false, so that file is
		// not deleted in the finally block.
		if ((folder.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
		{
			isTarBundle = true;
			string tempTarPath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");
			fileInfo = new FileInfo(tempTarPath);
			TarWriter tarWriter = new TarWriter(fileInfo.Create());
			tarWriter.writeFileEntry(new TarEntry(folder));
			tarWriter.close();
		}
		ContentDataType contentType = ContentType;
		try
		{
			// Unlike EncryptFiles, ContentType is forced to Binary even when a plain file was
			// passed; the saved value is restored in the finally block.
			ContentType = ContentDataType.Binary;
			InternalEncryptFile(fileInfo, new FileInfo[1] { publicKeyFile }, outputFile, asciiArmor, withIntegrityCheck, isTarBundle);
		}
		finally
		{
			ContentType = contentType;
			if (isTarBundle)
			{
				// Only the temp tar built above is deleted, because isTarBundle is set only on the
				// directory branch.
				fileInfo.Delete();
			}
		}
	}

	/// <summary>
	/// Converts the key paths to FileInfo and encrypts the single data file through EncryptFiles,
	/// so no tar is built.
	/// </summary>
	public void EncryptFile(string dataFileName, string[] publicKeyFiles, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
	{
		IList list = BaseLib.CreateArrayList();
		string[] publicKeyFilePaths = publicKeyFiles;
		foreach (string pathname in publicKeyFilePaths)
		{
			list.Add(new FileInfo(pathname));
		}
		FileInfo[] publicKeyFileInfos = BaseLib.ToArray<FileInfo>(list);
		EncryptFiles(new FileInfo[1]
		{
			new FileInfo(dataFileName)
		}, publicKeyFileInfos, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
	}

	/// <summary>
	/// Reads one encryption key from each stream, in order, and calls InternalEncryptFile directly,
	/// without the tar bundling or ContentType handling of EncryptFiles.
	/// </summary>
	public void EncryptFile(string dataFileName, Stream[] publicKeysStreams, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
	{
		IList list = BaseLib.CreateArrayList();
		Stream[] keyStreams = publicKeysStreams;
		foreach (Stream publicKeyStream in keyStreams)
		{
			PgpPublicKey value = ReadPublicKeyForEncryption(publicKeyStream);
			list.Add(value);
		}
		PgpPublicKey[] publicKeyFiles = BaseLib.ToArray<PgpPublicKey>(list);
		InternalEncryptFile(new FileInfo(dataFileName), publicKeyFiles, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
	}

	/// <summary>
	/// Single-key variant: one key is read from the stream and wrapped in a one-element array.
	/// </summary>
	public void EncryptFile(string dataFileName, Stream publicKeyStream, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
	{
		PgpPublicKey publicKey = ReadPublicKeyForEncryption(publicKeyStream);
		InternalEncryptFile(new FileInfo(dataFileName), new PgpPublicKey[1] { publicKey }, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
	}

	/// <summary>
	/// The key-ring stream returned by the store is disposed in the finally block even when
	/// encryption throws.
	/// </summary>
	public void EncryptFile(string dataFileName, KeyStore keyStore, string userId, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
	{
		Stream stream = createPublicRingStream(keyStore, userId);
		try
		{
			EncryptFile(dataFileName, stream, outputFileName, asciiArmor, withIntegrityCheck);
		}
		finally
		{
			stream.Dispose();
		}
	}

	/// <summary>
	/// Opens one key-ring stream per user id, in the same order. An empty id array gives lastIndex
	/// -1, so the loop is skipped and an empty stream array is passed on.
	/// </summary>
	public void EncryptFile(string dataFileName, KeyStore keyStore, string[] encryptionKeysUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
	{
		Stream[] keyStreams = new Stream[encryptionKeysUserIds.Length];
		int lastIndex = encryptionKeysUserIds.Length - 1;
		for (int i = 0; i <= lastIndex; i++)
		{
			keyStreams[i] = createPublicRingStream(keyStore, encryptionKeysUserIds[i]);
		}
		EncryptFile(dataFileName, keyStreams, outputFileName, asciiArmor, withIntegrityCheck);
	}

	public void EncryptFile(string dataFileName, KeyStore keyStore, long keyId, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
	{
		Stream stream = createPublicRingStream(keyStore, keyId);
		try
		{
			EncryptFile(dataFileName, stream, outputFileName, asciiArmor, withIntegrityCheck);
		}
		finally
		{
			stream.Dispose();
		}
	}

	/// <summary>
	/// Reads one key from the file, whose stream the using declaration closes when the method
	/// returns, and returns the text produced by InternalEncryptString.
	/// </summary>
	public string EncryptString(string stringToEncrypt, FileInfo publicKeyFile)
	{
		if (publicKeyFile == null)
		{
			throw new ArgumentNullException("publicKeyFile");
		}
		using Stream publicKeyStream = publicKeyFile.OpenRead();
		PgpPublicKey pgpPublicKey = ReadPublicKeyForEncryption(publicKeyStream);
		PgpPublicKey[] pgpPublicKeys = new PgpPublicKey[1] { pgpPublicKey };
		return InternalEncryptString(stringToEncrypt, pgpPublicKeys);
	}

	/// <summary>
	/// A null entry throws ArgumentNullException with its index in the parameter name: the third
	/// entry gives "publicKeyFiles[2]", because fileIndex is incremented only after the check. Each
	/// key file stream is closed at the end of its own iteration.
	/// </summary>
	public string EncryptString(string stringToEncrypt, FileInfo[] publicKeyFiles)
	{
		IList list = BaseLib.CreateArrayList();
		int fileIndex = 0;
		FileInfo[] keyFiles = publicKeyFiles;
		foreach (FileInfo fileInfo in keyFiles)
		{
			if (fileInfo == null)
			{
				throw new ArgumentNullException("publicKeyFiles[" + fileIndex + "]");
			}
			fileIndex++;
			using Stream publicKeyStream = fileInfo.OpenRead();
			PgpPublicKey value = ReadPublicKeyForEncryption(publicKeyStream);
			list.Add(value);
		}
		PgpPublicKey[] pgpPublicKeys = BaseLib.ToArray<PgpPublicKey>(list);
		return InternalEncryptString(stringToEncrypt, pgpPublicKeys);
	}

	public string EncryptString(string stringToEncrypt, Stream publicKeyStream)
	{
		if (publicKeyStream == null)
		{
			throw new ArgumentNullException("publicKeyStream");
		}
		PgpPublicKey pgpPublicKey = ReadPublicKeyForEncryption(publicKeyStream);
		PgpPublicKey[] pgpPublicKeys = new PgpPublicKey[1] { pgpPublicKey };
		return InternalEncryptString(stringToEncrypt, pgpPublicKeys);
	}

	/// <summary>
	/// The argument is first tried as a path; if a file exists there, it is read as a key file.
	/// Otherwise the string itself is taken as key text, such as an armored public key block,
	/// converted to bytes with BaseLib.AsciiGetBytes and read from memory.
	/// </summary>
	public string EncryptString(string stringToEncrypt, string publicKeyAscii)
	{
		if (File.Exists(publicKeyAscii))
		{
			return EncryptString(stringToEncrypt, new FileInfo(publicKeyAscii));
		}
		Stream stream = new MemoryStream(BaseLib.AsciiGetBytes(publicKeyAscii));
		string result;
		try
		{
			PgpPublicKey pgpPublicKey = ReadPublicKeyForEncryption(stream);
			PgpPublicKey[] pgpPublicKeys = new PgpPublicKey[1] { pgpPublicKey };
			result = InternalEncryptString(stringToEncrypt, pgpPublicKeys);
		}
		finally
		{
			stream.Dispose();
		}
		return result;
	}

	/// <summary>
	/// Password-based encryption of text. The string is encoded as UTF-8 and labelled "text.txt"
	/// inside the message. It is always written ASCII armored with no integrity check. Armored
	/// output is ASCII text, so it is read back from the memory stream with BaseLib.AsciiGetString.
	/// </summary>
	public string EncryptStringPBE(string stringToEncrypt, string encryptionPassword)
	{
		Stream stream = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt));
		try
		{
			using MemoryStream memoryStream = new MemoryStream(1048576);
			EncryptStreamPBE(stream, "text.txt", encryptionPassword, memoryStream, asciiArmor: true, withIntegrityCheck: false);
			return BaseLib.AsciiGetString(memoryStream);
		}
		finally
		{
			stream.Dispose();
		}
	}

	/// <summary>
	/// Like the overload above, but also hands a public key stream to EncryptStreamPBE together
	/// with the password.
	/// </summary>
	public string EncryptStringPBE(string stringToEncrypt, Stream publicKeyStream, string encryptionPassword)
	{
		MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt));
		using MemoryStream memoryStream = new MemoryStream(1048576);
		EncryptStreamPBE(stream, "text.txt", publicKeyStream, encryptionPassword, memoryStream, asciiArmor: true, withIntegrityCheck: false);
		return BaseLib.AsciiGetString(memoryStream);
	}

	/// <summary>
	/// Reads the whole public key ring for the user id, not a single key, and uses the
	/// InternalEncryptString overload that takes key rings.
	/// </summary>
	public string EncryptString(string stringToEncrypt, KeyStore keyStore, string userId)
	{
		Stream pkr = createPublicRingStream(keyStore, userId);
		PgpPublicKeyRing publicKeyRing = ReadPublicKeyRingForEncryption(pkr);
		PgpPublicKeyRing[] publicKeys = new PgpPublicKeyRing[1] { publicKeyRing };
		return InternalEncryptString(stringToEncrypt, publicKeys);
	}

	/// <summary>
	/// Reads one key ring per user id, in order; an empty id array leaves the ring array empty and
	/// it is still passed on.
	/// </summary>
	public string EncryptString(string stringToEncrypt, KeyStore keyStore, string[] encryptionKeysUserIds)
	{
		PgpPublicKeyRing[] publicKeyRings = new PgpPublicKeyRing[encryptionKeysUserIds.Length];
		int lastIndex = encryptionKeysUserIds.Length - 1;
		for (int i = 0; i <= lastIndex; i++)
		{
			Stream pkr = createPublicRingStream(keyStore, encryptionKeysUserIds[i]);
			publicKeyRings[i] = ReadPublicKeyRingForEncryption(pkr);
		}
		return InternalEncryptString(stringToEncrypt, publicKeyRings);
	}

	/// <summary>
	/// Unlike the user-id variant, this reads a single encryption key from the ring found by key
	/// id.
	/// </summary>
	public string EncryptString(string stringToEncrypt, KeyStore keyStore, long keyId)
	{
		Stream publicKeyStream = createPublicRingStream(keyStore, keyId);
		PgpPublicKey pgpPublicKey = ReadPublicKeyForEncryption(publicKeyStream);
		PgpPublicKey[] pgpPublicKeys = new PgpPublicKey[1] { pgpPublicKey };
		return InternalEncryptString(stringToEncrypt, pgpPublicKeys);
	}

	/// <summary>
	/// Encrypts a stream for one public key file; internalFileName is the name stored inside the
	/// message. The two trailing false arguments leave the integrity check and the last
	/// InternalEncryptStream option off.
	/// </summary>
	public void EncryptStream(Stream dataStream, string internalFileName, FileInfo publicKeyFile, Stream outputStream, bool asciiArmor)
	{
		if (publicKeyFile == null)
		{
			throw new ArgumentNullException("publicKeyFile");
		}
		InternalEncryptStream(dataStream, internalFileName, new FileInfo[1] { publicKeyFile }, outputStream, asciiArmor, false, false);
	}

	/// <summary>
	/// The obsolete overloads store the CONSOLE constant as the internal file name instead of a
	/// label from the caller.
	/// </summary>
	[Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
	public void EncryptStream(Stream dataStream, FileInfo publicKeyFile, Stream outputStream, bool asciiArmor)
	{
		InternalEncryptStream(dataStream, CONSOLE, new FileInfo[1] { publicKeyFile }, outputStream, asciiArmor, false, false);
	}

	public void EncryptStream(Stream dataStream, string internalFileName, Stream publicKeyStream, Stream outputStream, bool asciiArmor)
	{
		PgpPublicKey publicKey = ReadPublicKeyForEncryption(publicKeyStream);
		InternalEncryptStream(dataStream, internalFileName, new PgpPublicKey[1] { publicKey }, outputStream, asciiArmor, false, false);
	}

	/// <summary>
	/// Only the integrity-check flag comes from the caller here; the last InternalEncryptStream
	/// option is still false.
	/// </summary>
	public void EncryptStream(Stream dataStream, string internalFileName, Stream publicKeyStream, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
	{
		PgpPublicKey publicKey = ReadPublicKeyForEncryption(publicKeyStream);
		InternalEncryptStream(dataStream, internalFileName, new PgpPublicKey[1] { publicKey }, outputStream, asciiArmor, withIntegrityCheck, false);
	}

	[Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
	public void EncryptStream(Stream dataStream, Stream publicKeyStream, Stream outputStream, bool asciiArmor)
	{
		PgpPublicKey publicKey = ReadPublicKeyForEncryption(publicKeyStream);
		InternalEncryptStream(dataStream, CONSOLE, new PgpPublicKey[1] { publicKey }, outputStream, asciiArmor, false, false);
	}

	[Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
	public void EncryptStream(Stream dataStream, Stream publicKeyStream, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
	{
		PgpPublicKey publicKey = ReadPublicKeyForEncryption(publicKeyStream);
		InternalEncryptStream(dataStream, CONSOLE, new PgpPublicKey[1] { publicKey }, outputStream, asciiArmor, withIntegrityCheck, false);
	}

	/// <summary>
	/// Looks up the recipient by user id in the key store and reads its encryption key from the
	/// returned ring stream.
	/// </summary>
	public void EncryptStream(Stream dataStream, string internalFileName, KeyStore keyStore, string userId, Stream outputStream, bool asciiArmor)
	{
		Stream pkr = createPublicRingStream(keyStore, userId);
		PgpPublicKey publicKey = ReadPublicKeyForEncryption(pkr);
		InternalEncryptStream(dataStream, internalFileName, new PgpPublicKey[1] { publicKey }, outputStream, asciiArmor, false, false);
	}

	/// <summary>
	/// Delegates to the user-id overload with CONSOLE as the internal file name.
	/// </summary>
	[Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
	public void EncryptStream(Stream dataStream, KeyStore keyStore, string userId, Stream outputStream, bool asciiArmor)
	{
		EncryptStream(dataStream, CONSOLE, keyStore, userId, outputStream, asciiArmor);
	}
}

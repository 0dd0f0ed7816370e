namespace CalvoRia.Pgp
{
    using CalvoRia.BC;
    using Org.BouncyCastle.Bcpg;
    using Org.BouncyCastle.Bcpg.OpenPgp;
    using Org.BouncyCastle.Security;
    using System;
    using System.Collections;
    using System.IO;
    using System.Security.Cryptography;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Collections.Generic;
    using System.Linq;
    using CalvoRia.Tar;
    
    #region Class PGPLib

    public partial class PGPLib
    {
        /// <summary>
        /// Encrypt data using one or more public keys. The decrypting party (the keys owner) will need only its private key.
        /// </summary>
        /// <param name="dataFiles">Files which to be encrypted</param>
        /// <param name="keyStore">Key store with the public key(s) of the recipient(s)</param>
        /// <param name="recipientKeyIds">Key ids of the recipient(s)</param>
        public void EncryptFiles(String[] dataFiles, KeyStore keyStore, long[] recipientKeyIds, String outputFileName, Boolean asciiArmor, Boolean withIntegrityCheck)
        {
            // An empty array is rejected here because files[0] below needs at least one entry.
            if (dataFiles.Length == 0)
            {
                throw new ArgumentException("Please specify at least one file to be encrypted.");
            }

            IList encryptionKeysList = CalvoRia.BC.BaseLib.CreateArrayList();

            // One encryption key is read per key id, and the keys keep the order of
            // recipientKeyIds. Each ring stream is disposed as soon as its key has been read.
            foreach (long keyId in recipientKeyIds)
            {
                using (Stream publicKeyStream = createPublicRingStream(keyStore, keyId))
                {
                    PgpPublicKey publicEncryptionKey = ReadPublicKeyForEncryption(publicKeyStream);
                    encryptionKeysList.Add(publicEncryptionKey);
                }
            }

            // The typed array that InternalEncryptFile needs is built from the untyped list.
            PgpPublicKey[] encryptionKeys = CalvoRia.BC.BaseLib.ToArray<PgpPublicKey>(encryptionKeysList);

            IList filesToEncrypt = CalvoRia.BC.BaseLib.CreateArrayList();
            foreach (string fileName in dataFiles)
            {
                filesToEncrypt.Add(new FileInfo(fileName));
            }

            // Only FileInfo objects are made here, so a missing input file is not caught at this
            // point. It shows up when the file is read or added to the tar.
            FileInfo[] files = CalvoRia.BC.BaseLib.ToArray<FileInfo>(filesToEncrypt);

            bool packTarred = false;
            // A single input file is encrypted as it is, without being packed.
            FileInfo fileToEncrypt = files[0]; //first file

            FileInfo tarFile = null;
            // Only two or more input files are packed into one tar archive, which is then
            // encrypted in their place.
            if (dataFiles.Length > 1)
            {
                packTarred = true;
                // The temporary archive is named after the output file and placed in the temp
                // folder. For example, an output of "report.pgp" gives "<temp>\report.tar". Two
                // calls that use the same output name share this path.
                String path = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFileName) + ".tar");
                tarFile = new FileInfo(path);

                // Each file is written as its own entry, in the order given in dataFiles.
                TarWriter output = new TarWriter(tarFile.Create());
                foreach (FileInfo file in files)
                {
                    output.writeFileEntry(new TarEntry(file));
                }

                // The archive must be closed before encryption so that it is complete on disk when
                // it is read back.
                output.close();

                // From here on the tar file is encrypted instead of the first data file.
                fileToEncrypt = tarFile;
            }

            // The instance-wide ContentType is saved so that the finally block can restore it. The
            // caller's setting is therefore unchanged after the call, even if encryption throws.
            ContentDataType temp = ContentType;
            try
            {
                if (packTarred)
                {
                    // A tar archive is binary data, so a text content type must not be used for
                    // it.
                    ContentType = ContentDataType.Binary;
                }

                FileInfo outputFile = new FileInfo(outputFileName);


                // The last argument tells the internal routine whether the input is the temporary
                // tar archive rather than a user file.
                this.InternalEncryptFile(fileToEncrypt, encryptionKeys, outputFile, asciiArmor, withIntegrityCheck, packTarred);

            }
            finally
            {
                // The content type is restored before the temporary file is removed, so it is
                // reset even if Delete throws.
                ContentType = temp;
                //delete the temporary tar archive
                if (tarFile != null)
                {
                    // The temporary archive is removed whether encryption succeeded or failed. It
                    // is only non-null when more than one file was packed.
                    tarFile.Delete();
                }
            }
        }

        /// <summary>
        /// Encrypt data using one or more public keys. The decrypting party (the keys owner) will need only its private key.
        /// </summary>
        /// <param name="dataFileName">Name of the file to encrypted</param>
        /// <param name="publicKeyFileName">Public key of the recipient</param>
        public void EncryptFile(String dataFileName, String publicKeyFileName, String outputFileName, Boolean asciiArmor, Boolean withIntegrityCheck)
        {
            // The string paths are wrapped in FileInfo objects. Existence is checked later by the
            // FileInfo overload.
            EncryptFile(new FileInfo(dataFileName), new FileInfo(publicKeyFileName), new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypt the specified folder to the specified output file.
        /// </summary>
        /// <param name="folderName">Path to the name which is going to be encrypted</param>
        /// <param name="publicKeyFileName">Public key of the recipient which will decrypt the folder</param>
        /// <param name="outputFileName">Name of the output file with the encrypted folder</param>
        /// <param name="asciiArmor">Defines whether the output file will be ASCII "armored"</param>
        public void EncryptFolder(String folderName, String publicKeyFileName, String outputFileName, Boolean asciiArmor)
        {
            // Overloads without withIntegrityCheck always encrypt with the integrity check turned
            // off.
            bool withIntegrityCheck = false;
            EncryptFolder(new FileInfo(folderName), new FileInfo(publicKeyFileName), new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        public void EncryptFolder(String folderName, String publicKeyFileName, String outputFileName, Boolean asciiArmor, Boolean withIntegrityCheck)
        {
            EncryptFolder(new FileInfo(folderName), new FileInfo(publicKeyFileName), new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypt the specified folder to the specified output file.
        /// </summary>
        /// <param name="folder">Path to the name which is going to be encrypted</param>
        /// <param name="publicKeyFile">Public key of the recipient which will decrypt the folder</param>
        /// <param name="outputFile">Name of the output file with the encrypted folder</param>
        /// <param name="asciiArmor">Defines whether the output file will be ASCII "armored"</param>
        public void EncryptFolder(FileInfo folder, FileInfo publicKeyFile, FileInfo outputFile, Boolean asciiArmor)
        {
            // Same default as the string overload: the integrity check is off.
            bool withIntegrityCheck = false;
            EncryptFolder(folder, publicKeyFile, outputFile, asciiArmor, withIntegrityCheck);
        }


        public void EncryptFolder(FileInfo folder, FileInfo publicKeyFile, FileInfo outputFile, Boolean asciiArmor, Boolean withIntegrityCheck)
        {
            // All three arguments are checked before anything is created in the temp folder.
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

            // This tracks whether fileToEncrypt is a temporary archive that this method created
            // and must delete.
            bool temporaryFileCreated = false;

            FileInfo fileToEncrypt = folder;
            // The folder is passed as a FileInfo, so its attributes decide whether it is a
            // directory. A path that names a plain file skips the tar step and is encrypted
            // directly. A path that does not exist throws when Attributes is read.
            if ((folder.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                temporaryFileCreated = true;
                // create a tar of the folder
                String path = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");
                // The temp tar name comes from the output file name. For example, "backup.pgp"
                // gives "<temp>\backup.tar".
                fileToEncrypt = new FileInfo(path);

                TarWriter output = new TarWriter(fileToEncrypt.Create());
                // The whole folder goes in through one entry, which is built from the folder
                // itself.
                output.writeFileEntry(new TarEntry(folder));
                // The archive is closed before encryption so that its contents are fully written.
                output.close();
            }

            // ContentType is saved here and restored in finally, so the instance setting survives
            // this call.
            ContentDataType temp = ContentType;
            try
            {
                // Binary is used even when a plain file was passed instead of a folder. This
                // differs from EncryptFiles, which switches only for a tar.
                ContentType = ContentDataType.Binary;
                // The public key is passed as a file, and the flag marks the input as a temporary
                // archive.
                this.InternalEncryptFile(fileToEncrypt, new FileInfo[] { publicKeyFile }, outputFile, asciiArmor, withIntegrityCheck, temporaryFileCreated);
            }
            finally
            {
                ContentType = temp;
                //delete the temporary tar archive
                if (temporaryFileCreated)
                {
                    // Only the archive this method created is deleted. A plain input file passed
                    // in is never removed.
                    fileToEncrypt.Delete();
                }
            }
        }



        /// <summary>
        /// Encrypt data using one or more public keys. The decrypting party (the keys owner) will need only its private key.
        /// </summary>
        /// <param name="dataFileName">Name of the file to encrypted</param>
        /// <param name="publicKeyFiles">Public key(s) of the recipient(s)</param>
        public void EncryptFile(String dataFileName, String[] publicKeyFiles, String outputFileName, Boolean asciiArmor, Boolean withIntegrityCheck)
        {
            // Key file paths are wrapped in the order given. Each must name a readable public key
            // file when EncryptFiles runs.
            IList filesToEncryptWith = CalvoRia.BC.BaseLib.CreateArrayList();

            foreach (string fileName in publicKeyFiles)
            {
                filesToEncryptWith.Add(new FileInfo(fileName));
            }
            FileInfo[] encryptFiles = CalvoRia.BC.BaseLib.ToArray<FileInfo>(filesToEncryptWith);

            // A single data file is passed as a one-element array, so the multi-file routine is
            // reused for several recipients.
            EncryptFiles(new FileInfo[] { new FileInfo(dataFileName) }, encryptFiles, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypt data using one or more public keys. The decrypting party (the keys owner) will need only its private key.
        /// </summary>
        /// <param name="dataFileName">Name of the file to encrypted</param>
        /// <param name="publicKeysStreams">Public key(s) of the recipient(s)</param>
        public void EncryptFile(String dataFileName, Stream[] publicKeysStreams, String outputFileName, Boolean asciiArmor, Boolean withIntegrityCheck)
        {
            // Keys are read in stream order. The streams are not disposed here, so the caller
            // still owns them.
            IList publicKeys = CalvoRia.BC.BaseLib.CreateArrayList();

            foreach (Stream publicKeyStream in publicKeysStreams)
            {
                // Each stream must hold a public key that can be used for encryption. The read
                // fails otherwise.
                PgpPublicKey publicEncryptionKey = ReadPublicKeyForEncryption(publicKeyStream);
                publicKeys.Add(publicEncryptionKey);
            }
            PgpPublicKey[] encryptionKeys = CalvoRia.BC.BaseLib.ToArray<PgpPublicKey>(publicKeys);

            // This overload passes no packing flag, unlike EncryptFiles and EncryptFolder.
            InternalEncryptFile(new FileInfo(dataFileName), encryptionKeys, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypt data using a public key. The decrypting party (the key owner) will need only its private key.
        /// </summary>
        /// <param name="dataFileName">Name of the file to encrypted</param>
        /// <param name="publicKeyStream">Public key of the recipient</param>
        public void EncryptFile(String dataFileName, Stream publicKeyStream, String outputFileName, Boolean asciiArmor, Boolean withIntegrityCheck)
        {
            // The key stream is read but not closed, so the caller keeps ownership of it.
            PgpPublicKey encryptionKey = ReadPublicKeyForEncryption(publicKeyStream);
            InternalEncryptFile(new FileInfo(dataFileName), new PgpPublicKey[] { encryptionKey }, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypt data using a public key. The decrypting party (the key owner) will need only its private key.
        /// </summary>
        /// <param name="dataFileName">Name of the file to encrypted</param>
        /// <param name="userId">User id of the recipient's public key in the key store</param>
        public void EncryptFile(String dataFileName, KeyStore keyStore, String userId, String outputFileName, Boolean asciiArmor, Boolean withIntegrityCheck)
        {
            // The ring stream made from the key store is disposed after encryption completes.
            using (Stream encryptionKeyStream = createPublicRingStream(keyStore, userId))
            {
                EncryptFile(dataFileName, encryptionKeyStream, outputFileName, asciiArmor, withIntegrityCheck);
            }
        }

        /// <summary>
        /// Encrypt data using one or more public keys. The decrypting party (the keys owner) will need only its private key.
        /// </summary>
        /// <param name="dataFileName">Name of the file to encrypted</param>
        /// <param name="encryptionKeysUserIds">User ids of the recipient(s) public keys in the key store</param>
        public void EncryptFile(String dataFileName, KeyStore keyStore, String[] encryptionKeysUserIds, String outputFileName, Boolean asciiArmor, Boolean withIntegrityCheck)
        {
            // One ring stream is opened per user id, in the same order as the ids.
            Stream[] streams = new Stream[encryptionKeysUserIds.Length];
            for (int i = 0; i < encryptionKeysUserIds.Length; i++)
            {
                streams[i] = createPublicRingStream(keyStore, encryptionKeysUserIds[i]);
            }

            // The stream-array overload reads one encryption key from each stream, in order.
            EncryptFile(dataFileName, streams, outputFileName, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypt data using a public key. The decrypting party (the key owner) will need only its private key.
        /// </summary>
        /// <param name="dataFileName">Name of the file to encrypted</param>
        /// <param name="keyId">Key id of the recipient's public key in the key store</param>
        public void EncryptFile(String dataFileName, KeyStore keyStore, long keyId, String outputFileName, Boolean asciiArmor, Boolean withIntegrityCheck)
        {
            // The ring stream for the key id is disposed once the file has been encrypted.
            using (Stream publicKeyStream = createPublicRingStream(keyStore, keyId))
            {
                EncryptFile(dataFileName, publicKeyStream, outputFileName, asciiArmor, withIntegrityCheck);
            }
        }


        /// <summary>
        /// Ecnrypts a string and returns the encrypted string - in ASCII armored format.
        /// </summary>
        /// <param name="stringToEncrypt">The content to be encrypted.</param>
        /// <param name="publicKeyFile">The public key that will be used for the encryption.</param>
        /// <returns>Encryped string.</returns>
        public String EncryptString(String stringToEncrypt, FileInfo publicKeyFile)
        {
            // A null key file is rejected with a named argument instead of failing on OpenRead.
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }

            // The key file stays open only while the key is read and the string is encrypted.
            using (Stream publicKeyStream = publicKeyFile.OpenRead())
            {
                PgpPublicKey publicEncryptionKey = ReadPublicKeyForEncryption(publicKeyStream);
                return InternalEncryptString(stringToEncrypt, new PgpPublicKey[] { publicEncryptionKey });
            }
        }

        /// <summary>
        /// Ecnrypts a string and returns the encrypted string - in ASCII armored format.
        /// </summary>
        /// <param name="stringToEncrypt">The content to be encrypted.</param>
        /// <param name="publicKeyFiles">The public keys that will be used for the encryption.</param>
        /// <returns>Encryped string.</returns>
        public String EncryptString(String stringToEncrypt, FileInfo[] publicKeyFiles)
        {
            IList keys = CalvoRia.BC.BaseLib.CreateArrayList();
            // The counter records which array slot was null, so the exception names it. For
            // example, a null second entry reports "publicKeyFiles[1]".
            int i = 0;
            foreach (FileInfo publicKeyFile in publicKeyFiles)
            {
                if (publicKeyFile == null)
                {
                    throw new ArgumentNullException("publicKeyFiles[" + i + "]");
                }
                // The counter is advanced only after the null check, so it matches the index of
                // the entry being checked.
                i++;

                using (Stream publicKeyStream = publicKeyFile.OpenRead())
                {
                    PgpPublicKey encKey = ReadPublicKeyForEncryption(publicKeyStream);
                    keys.Add(encKey);
                }
            }
            // Keys keep the order of publicKeyFiles.
            PgpPublicKey[] publicEncryptionKeys = CalvoRia.BC.BaseLib.ToArray<PgpPublicKey>(keys);

            return InternalEncryptString(stringToEncrypt, publicEncryptionKeys);
        }


        /// <summary>
        /// Ecnrypts a string and returns the encrypted string - in ASCII armored format.
        /// </summary>
        /// <param name="stringToEncrypt">The content to be encrypted.</param>
        /// <param name="publicKeyStream">The public key that will be used for the encryption.</param>
        /// <returns>Encryped string.</returns>
        public String EncryptString(String stringToEncrypt, Stream publicKeyStream)
        {
            // A null stream is rejected with a named argument before the key is read.
            if (publicKeyStream == null)
            {
                throw new ArgumentNullException("publicKeyStream");
            }

            // The caller's stream is not disposed here.
            PgpPublicKey publicEncryptionKey = ReadPublicKeyForEncryption(publicKeyStream);
            return InternalEncryptString(stringToEncrypt, new PgpPublicKey[] { publicEncryptionKey });
        }

        /// <summary>
        /// Ecnrypts a string and returns the encrypted string - in ASCII armored format.
        /// </summary>
        /// <param name="stringToEncrypt">The content to be encrypted.</param>
        /// <param name="publicKeyAscii">The file path or the ASCII representation of the public key
        /// that will be used for the encryption.</param>
        /// <returns>Encryped string.</returns>
        public String EncryptString(String stringToEncrypt, String publicKeyAscii)
        {
            // A string that names an existing file is taken as a key file path. Anything else is
            // treated as the key's ASCII text. A key text that happens to match an existing path
            // would be read as a file.
            if (System.IO.File.Exists(publicKeyAscii))
            {
                //public key file name
                return EncryptString(stringToEncrypt, new FileInfo(publicKeyAscii));
            }

            // The key text is turned into bytes with BaseLib.AsciiGetBytes before it is parsed.
            using (Stream publicKeyStream = new MemoryStream(BaseLib.AsciiGetBytes(publicKeyAscii)))
            {
                PgpPublicKey publicEncryptionKey = ReadPublicKeyForEncryption(publicKeyStream);
                return InternalEncryptString(stringToEncrypt, new PgpPublicKey[] { publicEncryptionKey });
            }
        }

        /// <summary>
        /// Encrypts a string using password based encryption
        /// </summary>
        /// <param name="stringToEncrypt">The content to be encrypted.</param>
        /// <param name="encryptionPassword">The password that will be used for the encryption.</param>
        /// <returns>Encryped string.</returns>
        public String EncryptStringPBE(String stringToEncrypt, String encryptionPassword)
        {
            // The string is encoded as UTF-8 and labelled "text.txt" inside the message. The
            // output buffer starts at 1,048,576 bytes (1 MiB) and grows if it needs more.
            using (var inputStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt)))
            using (MemoryStream encryptedOutputStream = new MemoryStream(1048576))
            {
                // The two trailing flags are passed in the order EncryptStreamPBE expects: true,
                // then false.
                EncryptStreamPBE(inputStream, "text.txt", encryptionPassword, encryptedOutputStream, true, false);
                // The result is read back as ASCII text, so this relies on the output being
                // armored.
                return BaseLib.AsciiGetString(encryptedOutputStream);
            }
        }

        /// <summary>
        /// Encrypts a string using password based encryption and a public key
        /// </summary>
        /// <param name="stringToEncrypt">The content to be encrypted.</param>
        /// <param name="publicKeyStream">The public key that will be used for the encryption.</param>
        /// <param name="encryptionPassword">The password that will be used for the encryption.</param>
        /// <returns>Encryped string.</returns>
        public String EncryptStringPBE(String stringToEncrypt, Stream publicKeyStream, String encryptionPassword)
        {
            // The UTF-8 input buffer is not wrapped in using, unlike the password-only overload.
            Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt));
            using (MemoryStream encryptedOutputStream = new MemoryStream(1048576))
            {
                // This encrypts for both the public key and the password. Either one can later
                // open the message.
                EncryptStreamPBE(inputStream, "text.txt", publicKeyStream, encryptionPassword, encryptedOutputStream, true, false);
                return BaseLib.AsciiGetString(encryptedOutputStream);
            }
        }

        /// <summary>
        /// A whole key ring is read here, not a single key, and the ring is handed to the
        /// ring-based internal routine.
        /// </summary>
        public String EncryptString(String stringToEncrypt, KeyStore keyStore, String userId)
        {
            Stream stream = createPublicRingStream(keyStore, userId);
            PgpPublicKeyRing encryptionKeyRing = ReadPublicKeyRingForEncryption(stream);
            return InternalEncryptString(stringToEncrypt, new PgpPublicKeyRing[] { encryptionKeyRing });
        }

        /// <summary>
        /// One ring is read per user id, and rings keep the order of the ids.
        /// </summary>
        public String EncryptString(String stringToEncrypt, KeyStore keyStore, String[] encryptionKeysUserIds)
        {
            PgpPublicKeyRing[] rings = new PgpPublicKeyRing[encryptionKeysUserIds.Length];
            for (int i = 0; i < encryptionKeysUserIds.Length; i++)
            {
                Stream stream = createPublicRingStream(keyStore, encryptionKeysUserIds[i]);
                rings[i] = ReadPublicKeyRingForEncryption(stream);
            }

            return InternalEncryptString(stringToEncrypt, rings);
        }

        /// <summary>
        /// With a key id, a single encryption key is read instead of a ring.
        /// </summary>
        public String EncryptString(String stringToEncrypt, KeyStore keyStore, long keyId)
        {
            Stream stream = createPublicRingStream(keyStore, keyId);
            PgpPublicKey encryptionKey = ReadPublicKeyForEncryption(stream);
            return InternalEncryptString(stringToEncrypt, new PgpPublicKey[] { encryptionKey });
        }

        #region Encrypt Stream methods


        /// <summary>
        /// Encrypts an input stream and transferes the result into an output stream.
        /// </summary>
        /// <param name="dataStream">Data stream to be encrypted.</param>
        /// <param name="publicKeyFile">Public key to encrypt with.</param>
        /// <param name="outputStream">Stream where to write the encrypted data.</param>
        /// <param name="asciiArmor">Require the output stream to be ASCII armored or not.</param>
        public void EncryptStream(Stream dataStream, String internalFileName, FileInfo publicKeyFile, Stream outputStream, Boolean asciiArmor)
        {
            // A null key file is rejected before any stream is touched.
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }

            // The two false flags are the integrity check and the last internal option. Both are
            // off for this overload.
            this.InternalEncryptStream(dataStream, internalFileName, new FileInfo[] { publicKeyFile }, outputStream, asciiArmor, false, false);
        }

        [Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
        public void EncryptStream(Stream dataStream, FileInfo publicKeyFile, Stream outputStream, Boolean asciiArmor)
        {
            // Obsolete overloads have no file name label, so CONSOLE is stored as the internal
            // file name.
            this.InternalEncryptStream(dataStream, CONSOLE, new FileInfo[] { publicKeyFile }, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypts an input stream and transferes the result into an output stream.
        /// </summary>
        /// <param name="dataStream">Data stream to be encrypted.</param>
        /// <param name="publicKeyStream">Public key to encrypt with.</param>
        /// <param name="outputStream">Stream where to write the encrypted data.</param>
        /// <param name="asciiArmor">Require the output stream to be ASCII armored or not.</param>
        public void EncryptStream(Stream dataStream, String internalFileName, Stream publicKeyStream, Stream outputStream, Boolean asciiArmor)
        {
            // The key stream is read but not closed, so the caller owns it.
            PgpPublicKey publicEncryptionKey = ReadPublicKeyForEncryption(publicKeyStream);

            this.InternalEncryptStream(dataStream, internalFileName, new PgpPublicKey[] { publicEncryptionKey }, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypts an input stream and transferes the result into an output stream.
        /// </summary>
        /// <param name="dataStream">Data stream to be encrypted.</param>
        /// <param name="publicKeyStream">Public key to encrypt with.</param>
        /// <param name="outputStream">Stream where to write the encrypted data.</param>
        /// <param name="asciiArmor">Require the output stream to be ASCII armored or not.</param>
        /// <param name="withIntegrityCheck">If a number that should be added to the encrypted data to ensure its integrity</param>
        public void EncryptStream(Stream dataStream, String internalFileName, Stream publicKeyStream, Stream outputStream, Boolean asciiArmor, Boolean withIntegrityCheck)
        {
            PgpPublicKey publicEncryptionKey = ReadPublicKeyForEncryption(publicKeyStream);

            // Only this overload passes the caller's withIntegrityCheck through. The last flag
            // stays false.
            this.InternalEncryptStream(dataStream, internalFileName, new PgpPublicKey[] { publicEncryptionKey }, outputStream, asciiArmor, withIntegrityCheck, false);
        }


        /// <summary>
        /// Encrypts an input stream and transferes the result into an output stream.
        /// </summary>
        /// <param name="dataStream">Data stream to be encrypted.</param>
        /// <param name="publicKeyStream">Public key to encrypt with.</param>
        /// <param name="outputStream">Stream where to write the encrypted data.</param>
        /// <param name="asciiArmor">Require the output stream to be ASCII armored or not.</param>
        [Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
        public void EncryptStream(Stream dataStream, Stream publicKeyStream, Stream outputStream, Boolean asciiArmor)
        {
            PgpPublicKey publicEncryptionKey = ReadPublicKeyForEncryption(publicKeyStream);

            // CONSOLE is used as the internal file name because no label is supplied.
            this.InternalEncryptStream(dataStream, CONSOLE, new PgpPublicKey[] { publicEncryptionKey }, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypts an input stream and transferes the result into an output stream.
        /// </summary>
        /// <param name="dataStream">Data stream to be encrypted.</param>
        /// <param name="publicKeyStream">Public key to encrypt with.</param>
        /// <param name="outputStream">Stream where to write the encrypted data.</param>
        /// <param name="asciiArmor">Require the output stream to be ASCII armored or not.</param>
        /// <param name="withIntegrityCheck">If a number that should be added to the encrypted data to ensure its integrity</param>
        [Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
        public void EncryptStream(Stream dataStream, Stream publicKeyStream, Stream outputStream, Boolean asciiArmor, Boolean withIntegrityCheck)
        {
            PgpPublicKey publicEncryptionKey = ReadPublicKeyForEncryption(publicKeyStream);

            // This is the same as the labelled overload, except that CONSOLE replaces the internal
            // file name.
            this.InternalEncryptStream(dataStream, CONSOLE, new PgpPublicKey[] { publicEncryptionKey }, outputStream, asciiArmor, withIntegrityCheck, false);
        }

        /// <summary>
        /// Encrypts an input stream and transferes the result into an output stream.
        /// </summary>
        /// <param name="dataStream">Data stream to be encrypted.</param>
        /// <param name="userId">User id of the public key in the key store to encrypt with.</param>
        /// <param name="outputStream">Stream where to write the encrypted data.</param>
        /// <param name="asciiArmor">Require the output stream to be ASCII armored or not.</param>
        public void EncryptStream(Stream dataStream, String internalFileName, KeyStore keyStore, String userId, Stream outputStream, Boolean asciiArmor)
        {
            // The ring stream made from the key store is not disposed here.
            Stream stream = createPublicRingStream(keyStore, userId);
            PgpPublicKey publicEncryptionKey = ReadPublicKeyForEncryption(stream);
            InternalEncryptStream(dataStream, internalFileName, new PgpPublicKey[] { publicEncryptionKey }, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypts an input stream and transferes the result into an output stream.
        /// </summary>
        /// <param name="dataStream">Data stream to be encrypted.</param>
        /// <param name="userId">User id of the public key in the key store to encrypt with.</param>
        /// <param name="outputStream">Stream where to write the encrypted data.</param>
        /// <param name="asciiArmor">Require the output stream to be ASCII armored or not.</param>
        [Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
        public void EncryptStream(Stream dataStream, KeyStore keyStore, String userId, Stream outputStream, Boolean asciiArmor)
        {
            // This forwards with CONSOLE as the internal file name label.
            EncryptStream(dataStream, CONSOLE, keyStore, userId, outputStream, asciiArmor);
        }

        /// <summary>
        /// Encrypts an input stream and transferes the result into an output stream.
        /// </summary>
        /// <param name="dataStream">Data stream to be encrypted.</param>
        /// <param name="keyId">Key id of the public key in the key store to encrypt with.</param>
        /// <param name="outputStream">Stream where to write the encrypted data.</param>
        /// <param name="asciiArmor">Require the output stream to be ASCII armored or not.</param>
        public void EncryptStream(Stream dataStream, String internalFileName, KeyStore keyStore, long keyId, Stream outputStream, Boolean asciiArmor)
        {
            // A single encryption key is read from the ring selected by key id.
            Stream stream = createPublicRingStream(keyStore, keyId);
            PgpPublicKey publicEncryptionKey = ReadPublicKeyForEncryption(stream);
            InternalEncryptStream(dataStream, internalFileName, new PgpPublicKey[] { publicEncryptionKey }, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Encrypts an input stream and transferes the result into an output stream.
        /// </summary>
        /// <param name="dataStream">Data stream to be encrypted.</param>
        /// <param name="keyId">Key id of the public key in the key store to encrypt with.</param>
        /// <param name="outputStream">Stream where to write the encrypted data.</param>
        /// <param name="asciiArmor">Require the output stream to be ASCII armored or not.</param>
        [Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
        public void EncryptStream(Stream dataStream, KeyStore keyStore, long keyId, Stream outputStream, Boolean asciiArmor)
        {
            // This forwards with CONSOLE as the internal file name label.
            EncryptStream(dataStream, CONSOLE, keyStore, keyId, outputStream, asciiArmor);
        }

        #endregion Encrypt Stream methods
        #region Sign and Encrypt methods

        /// <summary>
        /// Signs and encrypts a file - the means that the file will be encrypted
        /// using a public key AND will be signed using the specified
        /// private key.
        /// </summary>
        /// <param name="inputFile">File which will be encrypted.</param>
        /// <param name="privateKeyFile">Key to be used to sign the content.</param>
        /// <param name="password">Password of the private key.</param>
        /// <param name="publicKeyFile">Public key of the recipient.</param>
        /// <param name="outputFile">File - the result of the encryption.</param>
        /// <param name="asciiArmor">Whether or not the result file should be ASCII armored.</param>
        /// <param name="withIntegrityCheck">If a number that should be added to the encrypted data to ensure its integrity.</param>
        public void SignAndEncryptFile(FileInfo inputFile, FileInfo privateKeyFile, String password, FileInfo publicKeyFile, FileInfo outputFile, Boolean asciiArmor, Boolean withIntegrityCheck)
        {
            // The flag is set only in the catch block. The output file is therefore deleted only
            // when signing or encryption failed, and kept on success.
            Boolean deleteOutputFileInCaseOfProblem = false;
            try
            {
                // The output file is created only after both key files have opened. If a key file
                // is missing, nothing is created. File.Delete then runs on a path that does not
                // exist, which does not throw.
                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                using (Stream publicKeyStream = publicKeyFile.OpenRead())
                using (Stream outputStream = outputFile.Create())
                {
                    // FullName gives the data to read, and Name becomes the file name stored in
                    // the message.
                    this.SignAndEncryptFile(inputFile.FullName, inputFile.Name,
                                            privateKeyStream, password, publicKeyStream,
                                            outputStream, asciiArmor, withIntegrityCheck);
                }
            }
            catch (Exception ex)
            {
                // The exception is rethrown after the flag is set, so the caller still sees the
                // failure.
                deleteOutputFileInCaseOfProblem = true;
                throw ex;
            }
            finally
            {
                if (deleteOutputFileInCaseOfProblem)
                {
                    // Deleting in finally runs after the using block has closed the output stream,
                    // so the file is no longer held open.
                    File.Delete(outputFile.FullName);
                }
            }
        }

        /// <summary>
        /// Signs and encrypts a file - the means that the file will be encrypted
        /// using a public key AND will be signed using the specified
        /// private key.
        /// </summary>
        /// <param name="inputFile">File which will be encrypted.</param>
        /// <param name="privateKeyFile">Key to be used to sign the content.</param>
        /// <param name="password">Password of the private key.</param>
        /// <param name="publicKeyFile">Public key of the recipient.</param>
        /// <param name="outputFile">File - the result of the encryption.</param>
        /// <param name="asciiArmor">Whether or not the result file should be ASCII armored.</param>
        public void SignAndEncryptFileV3(FileInfo inputFile, FileInfo privateKeyFile, String password, FileInfo publicKeyFile, FileInfo outputFile, Boolean asciiArmor)
        {
            // Same cleanup rule as SignAndEncryptFile: the output is removed only if an exception
            // occurred.
            Boolean deleteOutputFileInCaseOfProblem = false;
            try
            {
                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                using (Stream publicKeyStream = publicKeyFile.OpenRead())
                using (Stream outputStream = outputFile.Create())
                {
                    // The V3 variant takes no integrity-check flag.
                    this.SignAndEncryptFileV3(inputFile.FullName, inputFile.Name,
                                            privateKeyStream, password, publicKeyStream,
                                            outputStream, asciiArmor);
                }
            }
            catch (Exception ex)
            {
                deleteOutputFileInCaseOfProblem = true;
                throw ex;
            }
            finally
            {
                if (deleteOutputFileInCaseOfProblem)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }

        /// <summary>
        /// Signs and encrypts a string.
        /// </summary>
        /// <param name="inputString">String which will be encrypted.</param>
        /// <param name="privateKey">Path to the key file or its ASCII representation
        /// - to be used to sign the content.</param>
        /// <param name="password">Password of the private key.</param>
        /// <param name="publicKey">Path to the key file or its ASCII representation
        /// - of the recipient.</param>
        /// <returns>The encrypted and signed string.</returns>
        public String SignAndEncryptString(String inputString, String privateKey, String password, String publicKey)
        {
            // Both arguments must name existing files to take the file path route. If only one is
            // a path, both are parsed as ASCII key text.
            if (System.IO.File.Exists(privateKey) && System.IO.File.Exists(publicKey))
            {
                //these are file names
                return SignAndEncryptString(inputString, new FileInfo(privateKey), password, new FileInfo(publicKey));
            }
            else
            {
                //aha, doing it in memory
                Boolean isFinal = true;
                // The input is encoded as UTF-8 and stored under the label "text.txt".
                var unencryptedOutputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString));
                MemoryStream outputStream = new MemoryStream(1048576);
                // Both keys are parsed from ASCII bytes. The key streams are disposed after
                // signing.
                using (Stream privateKeyStream = new MemoryStream(BaseLib.AsciiGetBytes(privateKey)))
                using (Stream publicKeyStream = new MemoryStream(BaseLib.AsciiGetBytes(publicKey)))
                {
                    // The empty string, the current time, isFinal = true and false are passed to
                    // the internal routine as they are. The same argument pattern is used by every
                    // string overload here.
                    this.InternalSignAndEncryptStream(unencryptedOutputStream, "text.txt",
                                                      privateKeyStream, password, string.Empty, new Stream[] { publicKeyStream },
                                                      outputStream, DateTime.Now, isFinal, false);
                }
                // The output buffer is decoded as UTF-8 to form the returned string.
                return BaseLib.UTF8GetString(outputStream.ToArray());
            }
        }

        /// <summary>
        /// Signs and encrypts a string.
        /// </summary>
        /// <param name="inputString">String which will be encrypted.</param>
        /// <param name="privateKeyFile">Path to the key file - to be used to sign the content.</param>
        /// <param name="password">Password of the private key.</param>
        /// <param name="publicKeyFile">Path to the key file of the recipient.</param>
        /// <returns>The encrypted and signed string.</returns>
        public String SignAndEncryptString(String inputString, FileInfo privateKeyFile, String password, FileInfo publicKeyFile)
        {
            // Both key files are checked for null before either is opened.
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }

            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }

            //aha, doing it in memory
            Boolean isFinal = true;
            // The input and output buffers are memory-only and are not disposed here.
            var unencryptedOutputStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(inputString));
            MemoryStream outputStream = new MemoryStream(1048576);
            using (Stream privateKeyStream = privateKeyFile.OpenRead())
            using (Stream publicKeyStream = publicKeyFile.OpenRead())
            {
                this.InternalSignAndEncryptStream(unencryptedOutputStream, "text.txt",
                                                  privateKeyStream, password, string.Empty, new Stream[] { publicKeyStream },
                                                  outputStream, DateTime.Now, isFinal, false);
            }
            // The key files are already closed when the result is decoded.
            return BaseLib.UTF8GetString(outputStream.ToArray());
        }

        /// <summary>
        /// Signs and encrypts a string.
        /// </summary>
        /// <param name="inputString">String which will be encrypted.</param>
        /// <param name="privateKeyFile">Path to the key file - to be used to sign the content.</param>
        /// <param name="password">Password of the private key.</param>
        /// <param name="publicKeyFile">Path to the key file of the recipient.</param>
        /// <returns>The encrypted and signed string.</returns>
        public String SignAndEncryptStringV3(String inputString, FileInfo privateKeyFile, String password, FileInfo publicKeyFile)
        {
            //aha, doing it in memory
            Boolean isFinal = true;
            // The V3 variant does not check for null key files. A null argument fails at OpenRead.
            var unencryptedOutputStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(inputString));
            MemoryStream outputStream = new MemoryStream(1048576);
            using (Stream privateKeyStream = privateKeyFile.OpenRead())
            using (Stream publicKeyStream = publicKeyFile.OpenRead())
            {
                // The V3 internal routine takes no final boolean flag, unlike
                // InternalSignAndEncryptStream.
                this.InternalSignAndEncryptStreamV3(unencryptedOutputStream, "text.txt",
                                                  privateKeyStream, password, string.Empty, new Stream[] { publicKeyStream },
                                                  outputStream, DateTime.Now, isFinal);
                return BaseLib.UTF8GetString(outputStream.ToArray());
            }
        }

        /// <summary>
        /// Signs and encrypts a string.
        /// </summary>
        /// <param name="inputString">String which will be encrypted.</param>
        /// <param name="privateKeyStream">Stream with the key to be used to sign the content.</param>
        /// <param name="password">Password of the private key.</param>
        /// <param name="publicKeyStream">Stream with the recipient key.</param>
        /// <returns>The encrypted and signed string.</returns>
        public String SignAndEncryptString(String inputString, Stream privateKeyStream, String password, Stream publicKeyStream)
        {
            //aha, doing it in memory
            Boolean isFinal = true;
            // The caller's key streams are not disposed. Only the in-memory buffers are.
            using (var unencryptedOutputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            {
                // The single recipient stream is wrapped in a one-element array.
                this.InternalSignAndEncryptStream(unencryptedOutputStream, "text.txt",
                                                  privateKeyStream, password, string.Empty, new Stream[] { publicKeyStream },
                                                  outputStream, DateTime.Now, isFinal, false);

                return BaseLib.UTF8GetString(outputStream.ToArray());
            }
        }

        /// <summary>
        /// Signs and encrypts a string.
        /// </summary>
        /// <param name="inputString">String which will be encrypted.</param>
        /// <param name="privateKeyStream">Stream with the key to be used to sign the content.</param>
        /// <param name="password">Password of the private key.</param>
        /// <param name="publicKeyStream">Stream with the recipient key.</param>
        /// <returns>The encrypted and signed string.</returns>
        public String SignAndEncryptStringV3(String inputString, Stream privateKeyStream, String password, Stream publicKeyStream)
        {
            //aha, doing it in memory
            Boolean isFinal = true;
            using (var unencryptedOutputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            {
                // This is the same as the stream overload, but uses the V3 internal routine.
                this.InternalSignAndEncryptStreamV3(unencryptedOutputStream, "text.txt",
                                                  privateKeyStream, password, string.Empty, new Stream[] { publicKeyStream },
                                                  outputStream, DateTime.Now, isFinal);

                return BaseLib.UTF8GetString(outputStream.ToArray());
            }
        }


        public String SignAndEncryptString(String inputString, KeyStore keyStore, String privateSigningKeyUserId, String privateSigningKeyPassword, String publicEncryptionKeyUserId)
        {
            //aha, doing it in memory
            Boolean isFinal = true;
            // The private and public ring streams from the key store are disposed along with the
            // buffers.
            using (var unencryptedOutputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateSigningKeyUserId))
            using (Stream publicKeyStream = createPublicRingStream(keyStore, publicEncryptionKeyUserId))
            {
                this.InternalSignAndEncryptStream(unencryptedOutputStream, "text.txt",
                                                  privateKeyStream, privateSigningKeyPassword, string.Empty, new Stream[] { publicKeyStream },
                                                  outputStream, DateTime.Now, isFinal, false);

                return BaseLib.UTF8GetString(outputStream.ToArray());
            }
        }

        public String SignAndEncryptString(String inputString, KeyStore keyStore, String privateSigningKeyUserId, String privateSigningKeyPassword, String[] publicEncryptionKeyUserIds)
        {
            //aha, doing it in memory
            Boolean isFinal = true;
            // All recipient ring streams are opened before the private key ring. They are not
            // disposed here.
            IList streams = CalvoRia.BC.BaseLib.CreateArrayList();
            foreach (String publicEncryptionKeyUserId in publicEncryptionKeyUserIds)
            {
                streams.Add(createPublicRingStream(keyStore, publicEncryptionKeyUserId));
            }
            // Recipients keep the order of publicEncryptionKeyUserIds.
            Stream[] publicKeyStreams = CalvoRia.BC.BaseLib.ToArray<Stream>(streams);

            using (var unencryptedOutputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateSigningKeyUserId))
            {
                this.InternalSignAndEncryptStream(unencryptedOutputStream, "text.txt",
                                                  privateKeyStream, privateSigningKeyPassword, string.Empty, publicKeyStreams,
                                                  outputStream, DateTime.Now, isFinal, false);

                return BaseLib.UTF8GetString(outputStream.ToArray());
            }
        }

        public String SignAndEncryptString(String inputString, KeyStore keyStore, String privateSigningKeyUserId, String privateSigningKeyPassword, long[] publicEncryptionKeyIds)
        {
            //aha, doing it in memory
            Boolean isFinal = true;
            IList streams = CalvoRia.BC.BaseLib.CreateArrayList();
            // Each element is a key id, even though the loop variable is named as a user id.
            foreach (long publicEncryptionKeyUserId in publicEncryptionKeyIds)
            {
                streams.Add(createPublicRingStream(keyStore, publicEncryptionKeyUserId));
            }
            // Recipients keep the order of publicEncryptionKeyIds.
            Stream[] publicKeyStreams = CalvoRia.BC.BaseLib.ToArray<Stream>(streams);

            using (var unencryptedOutputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString)))
            using (MemoryStream outputStream = new MemoryStream(1048576))
            using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateSigningKeyUserId))
            {
                // The signing key is still looked up by user id, while the recipients are looked
                // up by key id.
                this.InternalSignAndEncryptStream(unencryptedOutputStream, "text.txt",
                                                  privateKeyStream, privateSigningKeyPassword, string.Empty, publicKeyStreams,
                                                  outputStream, DateTime.Now, isFinal, false);

                return BaseLib.UTF8GetString(outputStream.ToArray());
            }
        }

        #endregion Sign and Encrypt methods

    }

    #endregion
}

/*
 * Provides the signing and sign-then-encrypt entry points of PGPLib for OpenPGP data. Most
 * overloads only gather their inputs and hand them on. They open files, or turn key store lookups
 * by user id or key id into key ring streams through createPrivateRingStream and
 * createPublicRingStream, then call InternalSignAndEncryptStream, InternalSignAndEncryptStreamV3,
 * SignStream or SignStreamV3. The overloads that create an output file delete it when a later step
 * throws, then rethrow. SignStream is the one routine here that builds packets itself: it reads
 * the signing secret key, sends version 3 keys to SignStreamV3, and otherwise writes a one-pass
 * signature header, the literal data and the signature, optionally compressed and ASCII armored.
 */
namespace CalvoRia.Pgp
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Windows.Forms;
    using Org.BouncyCastle.Bcpg;
    using Org.BouncyCastle.Bcpg.OpenPgp;
    using Org.BouncyCastle.Utilities.IO;

    public partial class PGPLib
    {

        /// <summary>
        /// Signs with the key read from privateKeyFileName and encrypts for the key read from
        /// publicKeyFileName, writing to outputFileName. Unlike the other overloads here, it
        /// forwards additionalDecryptionPassword instead of an empty string. It also stamps the
        /// literal data with the input file's last write time rather than the current time.
        /// </summary>
        public void SignAndEncryptFilePBE(string inputFileName, string privateKeyFileName, string privateKeyPassword, string publicKeyFileName, string additionalDecryptionPassword, string outputFileName, bool armor, bool withIntegrityCheck)
        {
            FileInfo file = new FileInfo(inputFileName);
            FileInfo privateKeyFile = new FileInfo(privateKeyFileName);
            FileInfo publicKeyFile = new FileInfo(publicKeyFileName);
            FileInfo outputFile = new FileInfo(outputFileName);
            bool deleteOutput = false;
            bool created = false;
            // If anything fails after the output is created, the partly written output is
            // removed. Because Create runs innermost, a failure before it leaves any
            // existing file of that name in place.
            try
            {
                using (Stream dataIn = file.OpenRead())
                {
                    using (Stream privateKeyIn = privateKeyFile.OpenRead())
                    {
                        using (Stream publicKeyIn = publicKeyFile.OpenRead())
                        {
                            using (Stream output = outputFile.Create())
                            {
                                created = true;
                                // All three input streams are still open at this point. The single
                                // public key stream is wrapped in a one-element array because the
                                // internal routine takes a list of recipients.
                                InternalSignAndEncryptStream(dataIn, inputFileName, privateKeyIn, privateKeyPassword, additionalDecryptionPassword, new Stream[] { publicKeyIn }, output, file.LastWriteTime, armor, withIntegrityCheck);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // created is true only once Create has returned, so the flag copied here decides
                // whether the finally block removes the file.
                deleteOutput = created;
                throw exception;
            }
            finally
            {
                // On the rethrow path this runs after the output stream's using block has already
                // closed the file, so the file can be deleted.
                if (deleteOutput)
                {
                    File.Delete(outputFile.FullName);
                }
            }
        }

        /// <summary>
        /// Stream form with one recipient. The literal data is stamped with the current UTC time
        /// and no extra password is passed. This method opens and closes no stream itself, so all
        /// the streams stay with the caller.
        /// </summary>
        public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Looks up the signing key by user id and one recipient by user id in keyStore. The single
        /// string encryptionPublicKeyUserIds is passed whole to createPublicRingStream. Both
        /// lookups run before the internal routine is called, so if one throws, nothing has been
        /// written to outputStream.
        /// </summary>
        public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword, string encryptionPublicKeyUserIds, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingPrivateKeyUserId);
            Stream publicKeyStream = this.createPublicRingStream(keyStore, encryptionPublicKeyUserIds);
            InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, signingPrivateKeyPassword, string.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Builds one public ring stream per user id, and the recipient list keeps the same order
        /// as the array. An empty array produces an empty recipient array, which is passed on
        /// unchanged.
        /// </summary>
        public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword, string[] encryptionPublicKeysUserIds, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingPrivateKeyUserId);
            Stream[] publicKeysStreams = new Stream[encryptionPublicKeysUserIds.Length];
            for (int i = 0; i < encryptionPublicKeysUserIds.Length; i++)
            {
                // Slot i holds the ring stream for encryptionPublicKeysUserIds[i]. If any lookup
                // throws, the loop stops before the internal routine is called.
                publicKeysStreams[i] = this.createPublicRingStream(keyStore, encryptionPublicKeysUserIds[i]);
            }
            this.InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, signingPrivateKeyPassword, string.Empty, publicKeysStreams, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Same as the user id form, but the signing key and the single recipient are found by
        /// their numeric key ids.
        /// </summary>
        public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, long privateSigningKeyId, string privateKeyPassword, long publicEncryptionKeyId, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, privateSigningKeyId);
            Stream publicKeyStream = this.createPublicRingStream(keyStore, publicEncryptionKeyId);
            InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Key id form for several recipients, with one ring stream per id in array order.
        /// </summary>
        public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long[] encryptionKeysIds, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyId);
            Stream[] publicKeysStreams = new Stream[encryptionKeysIds.Length];
            for (int i = 0; i < encryptionKeysIds.Length; i++)
            {
                // Slot i holds the ring stream for encryptionKeysIds[i].
                publicKeysStreams[i] = this.createPublicRingStream(keyStore, encryptionKeysIds[i]);
            }
            this.InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, signingKeyPassword, string.Empty, publicKeysStreams, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Version 3 counterpart of the stream overloads. It routes to
        /// InternalSignAndEncryptStreamV3, which takes no integrity-check flag, and stamps the
        /// current UTC time.
        /// </summary>
        public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream, Stream outputStream, bool asciiArmor)
        {
            this.InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor);
        }

        /// <summary>
        /// Version 3 route with the signing key and one recipient looked up by user id before
        /// anything is written.
        /// </summary>
        public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword, string encryptionPublicKeyUserIds, Stream outputStream, bool asciiArmor)
        {
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingPrivateKeyUserId);
            Stream publicKeyStream = this.createPublicRingStream(keyStore, encryptionPublicKeyUserIds);
            InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateKeyStream, signingPrivateKeyPassword, string.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor);
        }

        /// <summary>
        /// Version 3 route with one ring stream per recipient user id, kept in array order.
        /// </summary>
        public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword, string[] encryptionPublicKeysUserIds, Stream outputStream, bool asciiArmor)
        {
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingPrivateKeyUserId);
            Stream[] publicKeysStreams = new Stream[encryptionPublicKeysUserIds.Length];
            for (int i = 0; i < encryptionPublicKeysUserIds.Length; i++)
            {
                publicKeysStreams[i] = this.createPublicRingStream(keyStore, encryptionPublicKeysUserIds[i]);
            }
            this.InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateKeyStream, signingPrivateKeyPassword, string.Empty, publicKeysStreams, outputStream, DateTime.UtcNow, asciiArmor);
        }

        /// <summary>
        /// Version 3 route with both keys found by numeric key id.
        /// </summary>
        public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, long privateSigningKeyId, string privateKeyPassword, long publicEncryptionKeyId, Stream outputStream, bool asciiArmor)
        {
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, privateSigningKeyId);
            Stream publicKeyStream = this.createPublicRingStream(keyStore, publicEncryptionKeyId);
            InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, new Stream[] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor);
        }

        /// <summary>
        /// Version 3 route with one ring stream per recipient key id, kept in array order.
        /// </summary>
        public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long[] encryptionKeysIds, Stream outputStream, bool asciiArmor)
        {
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyId);
            Stream[] publicKeysStreams = new Stream[encryptionKeysIds.Length];
            for (int i = 0; i < encryptionKeysIds.Length; i++)
            {
                publicKeysStreams[i] = this.createPublicRingStream(keyStore, encryptionKeysIds[i]);
            }
            this.InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateKeyStream, signingKeyPassword, string.Empty, publicKeysStreams, outputStream, DateTime.UtcNow, asciiArmor);
        }

        /// <summary>
        /// Reads the data from actualFileName but records internalFileNameLabel as the name inside
        /// the literal packet, stamped with the file's last access time. Only the input file stream
        /// is opened and closed here; the key and output streams remain the caller's.
        /// </summary>
        public void SignAndEncryptFile(string actualFileName, string internalFileNameLabel, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream, Stream outputStream, bool armor, bool withIntegrityCheck)
        {
            using (Stream stream = File.OpenRead(actualFileName))
            {
                this.InternalSignAndEncryptStream(stream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, new Stream[] { publicKeyStream }, outputStream, File.GetLastAccessTime(actualFileName), armor, withIntegrityCheck);
            }
        }

        /// <summary>
        /// Same as the single-recipient file form but takes the recipients' key streams as an
        /// array. The last access time comes from the FileInfo.
        /// </summary>
        public void SignAndEncryptFile(string actualFileName, string internalFileNameLabel, Stream privateKeyStream, string privateKeyPassword, Stream[] publicKeysStreams, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            FileInfo info = new FileInfo(actualFileName);
            using (Stream stream = info.OpenRead())
            {
                this.InternalSignAndEncryptStream(stream, internalFileNameLabel, privateKeyStream, privateKeyPassword, string.Empty, publicKeysStreams, outputStream, info.LastAccessTime, asciiArmor, withIntegrityCheck);
            }
        }

        /// <summary>
        /// Version 3 file form. It passes publicKeyStream itself rather than wrapping it in an
        /// array, and stamps the file's last access time.
        /// </summary>
        public void SignAndEncryptFileV3(string actualFileName, string embeddedFileName, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream, Stream outputStream, bool asciiArmor)
        {
            FileInfo info = new FileInfo(actualFileName);
            using (Stream stream = info.OpenRead())
            {
                this.InternalSignAndEncryptStreamV3(stream, embeddedFileName, privateKeyStream, privateKeyPassword, string.Empty, publicKeyStream, outputStream, info.LastAccessTime, asciiArmor);
            }
        }

        /// <summary>
        /// Writes to outputFileName and records inputFileName, exactly as given, as the internal
        /// name. The ring streams are built before the try block, so a failed lookup happens before
        /// the output file exists and leaves any existing file alone.
        /// </summary>
        public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, string signingKeyUserId, string signingKeyPassword, string encryptionKeyUserId, string outputFileName, bool armor, bool withIntegrityCheck)
        {
            FileInfo info = new FileInfo(outputFileName);
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyUserId);
            Stream publicKeyStream = this.createPublicRingStream(keyStore, encryptionKeyUserId);
            bool deleteOutput = false;
            try
            {
                using (Stream stream3 = info.Create())
                {
                    this.SignAndEncryptFile(inputFileName, inputFileName, privateKeyStream, signingKeyPassword, publicKeyStream, stream3, armor, withIntegrityCheck);
                }
            }
            catch (Exception exception)
            {
                // Here the flag is set for any failure inside the try block, including one thrown
                // by info.Create itself.
                deleteOutput = true;
                throw exception;
            }
            finally
            {
                if (deleteOutput)
                {
                    File.Delete(info.FullName);
                }
            }
        }

        /// <summary>
        /// Multi-recipient user id form. It builds all recipient ring streams in array order before
        /// the output file is created, then delegates to the stream-array SignAndEncryptFile.
        /// </summary>
        public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, string signingKeyUserId, string signingKeyPassword, string[] encryptionKeysUserIds, string outputFileName, bool armor, bool withIntegrityCheck)
        {
            FileInfo info = new FileInfo(outputFileName);
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyUserId);
            Stream[] publicKeysStreams = new Stream[encryptionKeysUserIds.Length];
            for (int i = 0; i < encryptionKeysUserIds.Length; i++)
            {
                publicKeysStreams[i] = this.createPublicRingStream(keyStore, encryptionKeysUserIds[i]);
            }
            bool deleteOutput = false;
            try
            {
                using (Stream stream3 = info.Create())
                {
                    this.SignAndEncryptFile(inputFileName, inputFileName, privateKeyStream, signingKeyPassword, publicKeysStreams, stream3, armor, withIntegrityCheck);
                }
            }
            catch (Exception exception)
            {
                // Any failure while creating or writing the output marks it for deletion in the
                // finally block.
                deleteOutput = true;
                throw exception;
            }
            finally
            {
                if (deleteOutput)
                {
                    File.Delete(info.FullName);
                }
            }
        }

        /// <summary>
        /// Key id form with one recipient. The lookups happen before the output file is created,
        /// and a failure after creation removes the file.
        /// </summary>
        public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long encryptionKeyId, string outputFileName, bool armor, bool withIntegrityCheck)
        {
            FileInfo info = new FileInfo(outputFileName);
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyId);
            Stream publicKeyStream = this.createPublicRingStream(keyStore, encryptionKeyId);
            bool deleteOutput = false;
            try
            {
                using (Stream stream3 = info.Create())
                {
                    this.SignAndEncryptFile(inputFileName, inputFileName, privateKeyStream, signingKeyPassword, publicKeyStream, stream3, armor, withIntegrityCheck);
                }
            }
            catch (Exception exception)
            {
                deleteOutput = true;
                throw exception;
            }
            finally
            {
                if (deleteOutput)
                {
                    File.Delete(info.FullName);
                }
            }
        }

        /// <summary>
        /// Key id form with several recipients, one ring stream per id in array order. It otherwise
        /// follows the same create-then-delete-on-failure pattern.
        /// </summary>
        public void SignAndEncryptFile(string inputFileName, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long[] encryptionKeysIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            FileInfo info = new FileInfo(outputFileName);
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyId);
            Stream[] publicKeysStreams = new Stream[encryptionKeysIds.Length];
            for (int i = 0; i < encryptionKeysIds.Length; i++)
            {
                publicKeysStreams[i] = this.createPublicRingStream(keyStore, encryptionKeysIds[i]);
            }
            bool deleteOutput = false;
            try
            {
                using (Stream stream3 = info.Create())
                {
                    this.SignAndEncryptFile(inputFileName, inputFileName, privateKeyStream, signingKeyPassword, publicKeysStreams, stream3, asciiArmor, withIntegrityCheck);
                }
            }
            catch (Exception exception)
            {
                deleteOutput = true;
                throw exception;
            }
            finally
            {
                if (deleteOutput)
                {
                    File.Delete(info.FullName);
                }
            }
        }

        /// <summary>
        /// Version 3 file form by user id. It delegates to the stream-based SignAndEncryptFileV3
        /// and deletes the output if that throws.
        /// </summary>
        public void SignAndEncryptFileV3(string inputFileName, KeyStore keyStore, string signingKeyUserId, string signingKeyPassword, string encryptionKeyUserId, string outputFileName, bool armor)
        {
            FileInfo info = new FileInfo(outputFileName);
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyUserId);
            Stream publicKeyStream = this.createPublicRingStream(keyStore, encryptionKeyUserId);
            bool deleteOutput = false;
            try
            {
                using (Stream stream3 = info.Create())
                {
                    this.SignAndEncryptFileV3(inputFileName, inputFileName, privateKeyStream, signingKeyPassword, publicKeyStream, stream3, armor);
                }
            }
            catch (Exception exception)
            {
                deleteOutput = true;
                throw exception;
            }
            finally
            {
                if (deleteOutput)
                {
                    File.Delete(info.FullName);
                }
            }
        }

        /// <summary>
        /// Version 3 file form by key id, with the same order: look up the keys, create the output,
        /// delegate, and delete the output on failure.
        /// </summary>
        public void SignAndEncryptFileV3(string inputFileName, KeyStore keyStore, long signingKeyId, string signingKeyPassword, long encryptionKeyId, string outputFileName, bool armor)
        {
            FileInfo info = new FileInfo(outputFileName);
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, signingKeyId);
            Stream publicKeyStream = this.createPublicRingStream(keyStore, encryptionKeyId);
            bool deleteOutput = false;
            try
            {
                using (Stream stream3 = info.Create())
                {
                    this.SignAndEncryptFileV3(inputFileName, inputFileName, privateKeyStream, signingKeyPassword, publicKeyStream, stream3, armor);
                }
            }
            catch (Exception exception)
            {
                deleteOutput = true;
                throw exception;
            }
            finally
            {
                if (deleteOutput)
                {
                    File.Delete(info.FullName);
                }
            }
        }

        /// <summary>
        /// Signs fileName with the key from privateKeyFileName into signedFileName. Only the name
        /// part of the path goes into the literal packet, so "C:\data\report.txt" is recorded as
        /// "report.txt".
        /// </summary>
        public void SignFile(string fileName, string privateKeyFileName, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            try
            {
                using (Stream stream = File.OpenRead(fileName))
                {
                    using (Stream stream2 = File.OpenRead(privateKeyFileName))
                    {
                        using (Stream stream3 = File.Create(signedFileName))
                        {
                            this.SignStream(stream, new FileInfo(fileName).Name, stream2, privateKeyPassword, stream3, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Runs on any failure in the try block, then rethrows.
                File.Delete(signedFileName);
                throw exception;
            }
        }

        /// <summary>
        /// Version 3 counterpart of the path-based SignFile. It follows the same opening order and
        /// deletes signedFileName on failure.
        /// </summary>
        public void SignFileV3(string fileName, string privateKeyFileName, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            try
            {
                using (Stream stream = File.OpenRead(fileName))
                {
                    using (Stream stream2 = File.OpenRead(privateKeyFileName))
                    {
                        using (Stream stream3 = File.Create(signedFileName))
                        {
                            this.SignStreamV3(stream, new FileInfo(fileName).Name, stream2, privateKeyPassword, stream3, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                File.Delete(signedFileName);
                throw exception;
            }
        }

        /// <summary>
        /// Checks its arguments first so a null throws before any file is touched. It then opens
        /// the key file, creates the output and only then opens the data file. So a missing data
        /// file is found after signedFile exists, and the catch block removes it.
        /// </summary>
        public void SignFile(FileInfo dataFile, FileInfo privateKeyFile, string privateKeyPassword, FileInfo signedFile, bool asciiArmor)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }
            if (signedFile == null)
            {
                throw new ArgumentNullException("signedFile");
            }
            try
            {
                using (Stream stream = privateKeyFile.OpenRead())
                {
                    using (Stream stream2 = signedFile.Create())
                    {
                        using (Stream stream3 = dataFile.OpenRead())
                        {
                            this.SignStream(stream3, dataFile.Name, stream, privateKeyPassword, stream2, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Deletes by full path, then rethrows the original exception object.
                File.Delete(signedFile.FullName);
                throw exception;
            }
        }

        /// <summary>
        /// Same open order as the FileInfo form of SignFile but routed to SignStreamV3, and it has
        /// no argument checks.
        /// </summary>
        public void SignFileV3(FileInfo dataFile, FileInfo privateKeyFile, string privateKeyPassword, FileInfo signedFile, bool asciiArmor)
        {
            try
            {
                using (Stream stream = privateKeyFile.OpenRead())
                {
                    using (Stream stream2 = signedFile.Create())
                    {
                        using (Stream stream3 = dataFile.OpenRead())
                        {
                            this.SignStreamV3(stream3, dataFile.Name, stream, privateKeyPassword, stream2, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                File.Delete(signedFile.FullName);
                throw exception;
            }
        }

        /// <summary>
        /// Reads the signing key first only to choose the path. Keys whose public part is version 3
        /// go to a stream-based SignFileV3; the rest go to SignStream with just the file's name
        /// part.
        /// </summary>
        public void SignFile(string fileName, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            PgpSecretKey key = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
            if ((key.PublicKey != null) && (key.PublicKey.Version == 3))
            {
                // The key is re-encoded into a fresh memory stream because privateKeyStream has
                // already been read by ReadSigningSecretKey.
                using (Stream stream = new MemoryStream(key.GetEncoded()))
                {
                    this.SignFileV3(fileName, stream, privateKeyPassword, outStream, asciiArmor);
                    // The return inside the using block still disposes the memory stream before
                    // leaving.
                    return;
                }
            }
            using (Stream stream2 = File.OpenRead(fileName))
            {
                using (Stream stream3 = new MemoryStream(key.GetEncoded()))
                {
                    this.SignStream(stream2, new FileInfo(fileName).Name, stream3, privateKeyPassword, outStream, asciiArmor);
                }
            }
        }

        /// <summary>
        /// Produces a signed, non-encrypted OpenPGP message in the order one-pass signature header,
        /// literal data, signature. These packets sit inside a compressed packet unless the key's
        /// preferred compression is Uncompressed, and can be wrapped in ASCII armor.
        /// </summary>
        public void SignStream(Stream dataStream, string internalFileName, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // A null or empty name is replaced with "_CONSOLE", so the literal packet always
            // carries a name.
            if ((internalFileName == null) || string.Empty.Equals(internalFileName))
            {
                internalFileName = "_CONSOLE";
            }
            PgpSecretKey key = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
            if ((key.PublicKey != null) && (key.PublicKey.Version == 3))
            {
                // Version 3 keys are handed on re-encoded, because the caller's key stream has
                // already been consumed.
                this.SignStreamV3(dataStream, internalFileName, new MemoryStream(key.GetEncoded()), privateKeyPassword, outStream, asciiArmor);
            }
            else
            {
                Stream stream = null;
                // The caller's stream is kept in stream and outStream is replaced by the armored
                // wrapper, so every write below passes through the armor encoder.
                if (asciiArmor)
                {
                    stream = outStream;
                    outStream = new ArmoredOutputStream(stream);
                    this.SetAsciiVersionHeader(outStream);
                }
                // Decrypts the secret key with the password. A wrong password fails here, before
                // any packet is written.
                PgpPrivateKey privateKey = CalvoRia.BC.BaseLib.ExtractPrivateKey(key, privateKeyPassword);
                // The digest comes from the hash field's ToString() parsed back.
                PgpSignatureGenerator generator = new PgpSignatureGenerator(key.PublicKey.Algorithm, ParseHashAlgorithm(this.hash.ToString()));
                // Signature type 0 is the OpenPGP signature over a binary document, so the bytes
                // are hashed exactly as read, without line-ending changes.
                generator.InitSign(0, privateKey);
                // The enumerator is walked by hand with a finally block, which is the same
                // disposal that a foreach loop performs.
                IEnumerator enumerator = key.PublicKey.GetUserIds().GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        string userId = (string)enumerator.Current;
                        PgpSignatureSubpacketGenerator subpacketGenerator = new PgpSignatureSubpacketGenerator();
                        subpacketGenerator.SetSignerUserId(false, userId);
                        // Each pass sets the hashed subpackets anew, so after the loop they hold
                        // the signer user id from the last user id enumerated. A key with no user
                        // ids leaves no such subpacket set.
                        generator.SetHashedSubpackets(subpacketGenerator.Generate());
                    }
                }
                finally
                {
                    IDisposable disposable = enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
                // Compression follows the preferences returned by PreferredCompression for the
                // signing key's public part.
                CompressionAlgorithmTag preferredCompression = this.PreferredCompression(key.PublicKey);
                PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(preferredCompression);
                BcpgOutputStream packetOut = null;
                // For Uncompressed, the packets go straight to outStream, so no compressed data
                // packet wraps them.
                if (preferredCompression.Equals(CompressionAlgorithmTag.Uncompressed))
                {
                    packetOut = new BcpgOutputStream(outStream);
                }
                else
                {
                    packetOut = new BcpgOutputStream(compressedDataGenerator.Open(outStream));
                }
                using (packetOut)
                {
                    // The one-pass header comes before the data so a reader can hash the literal
                    // data while streaming and then check the trailing signature. false marks this
                    // one-pass packet as not nested.
                    generator.GenerateOnePassVersion(false).Encode(packetOut);
                    PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();
                    // The 0x100000-byte (1,048,576) buffer makes the literal generator write
                    // partial-length packets, so the total data length never has to be known in
                    // advance. The modification time is the current UTC time.
                    using (Stream literalOut = literalDataGenerator.Open(packetOut, this.GetContentType(), internalFileName, DateTime.UtcNow, new byte[0x100000]))
                    {
                        byte[] buffer = new byte[0x100000];
                        // Reads until Read returns 0 and feeds each chunk to both the literal
                        // packet and the signature hash, so the signature covers exactly the bytes
                        // written. For example, a 2.5 MiB input read in full chunks gives
                        // 1,048,576, 1,048,576 and 524,288 bytes.
                        for (int i = dataStream.Read(buffer, 0, buffer.Length); i > 0; i = dataStream.Read(buffer, 0, buffer.Length))
                        {
                            literalOut.Write(buffer, 0, i);
                            generator.Update(buffer, 0, i);
                        }
                    }
                    // Generated only after the literal stream is closed, so the signature packet
                    // follows the literal data and lands inside the compressed packet when
                    // compression is used.
                    generator.Generate().Encode(packetOut);
                    // Finishes the compressed packet while packetOut is still open, so all the
                    // signed content is complete before the armor is closed.
                    compressedDataGenerator.Close();
                }
                if (asciiArmor)
                {
                    // The armored wrapper is closed last, after every packet has passed through
                    // it.
                    CalvoRia.BC.BaseLib.CloseAsciiStream(outStream);
                }
            }
        }

        /// <summary>
        /// Looks up the signing key by user id in keyStore and signs through the stream-based
        /// SignStream.
        /// </summary>
        public void SignStream(Stream dataStream, string internalFileName, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, privateKeyUserId);
            this.SignStream(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        /// <summary>
        /// Looks up the signing key by numeric key id in keyStore and signs through the
        /// stream-based SignStream.
        /// </summary>
        public void SignStream(Stream dataStream, string internalFileName, KeyStore keyStore, long privateKeyId, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            Stream privateKeyStream = this.createPrivateRingStream(keyStore, privateKeyId);
            this.SignStream(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }
    }
}

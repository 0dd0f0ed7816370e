/*
 * Decrypts OpenPGP messages from files, streams and strings, and encrypts data with a passphrase,
 * optionally also to a public key, or to public keys from files or a key store. Decryption entry
 * points open their files and reduce to a stream path: a decoder stream is made, the first packet
 * is read, one marker is skipped, and the matching Parse helper writes to a folder or to a memory
 * buffer that is decoded as UTF-8. Encryption layers a literal packet, optional compression,
 * encryption and optional armor. A directory or several files are first packed into a temporary
 * tar file, which is deleted afterwards. The cypher, compression and ContentType instance settings
 * feed encryption, and EncryptFiles temporarily overrides ContentType.
 */
using System;
using System.Collections;
using System.IO;
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using CalvoRia.Tar;
using CalvoRia.BC;

namespace CalvoRia.Pgp
{
    public partial class PGPLib
    {
        /// <summary>
        /// Reads the message's first OpenPGP object and hands it to the matching ParseXxxTo helper,
        /// which writes into outputFolderName; the returned array is whatever that helper returns.
        /// ret starts as an empty array, but every branch below either replaces it or throws. Any
        /// PgpException raised inside is rethrown as the exception built by
        /// BaseLib.newPGPException.
        /// </summary>
        public string[] DecryptStreamInFolder(Stream encryptedPGPStream, Stream privateKeyStream, string privateKeyPassword, string outputFolderName)
        {
            var ret = new string[0];
            try
            {
                // GetDecoderStream accepts both ASCII-armored and binary input, so callers need
                // not say which form they pass.
                using (var decoderStream = PgpUtilities.GetDecoderStream(encryptedPGPStream))
                {
                    var objectFactory = new PgpObjectFactory(decoderStream);
                    object obj;
                    try
                    {
                        // Only this first read is guarded: an IOException here means the bytes are
                        // not OpenPGP at all, so it is reported as NonPGPDataException with the
                        // original exception kept as the inner one.
                        obj = objectFactory.NextPgpObject();
                    }
                    catch (IOException ex)
                    {
                        throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ex);
                    }
                    // A marker packet carries no data, so one is skipped and the next packet
                    // drives the dispatch; a second marker in a row reaches the final else and is
                    // reported as an unknown format.
                    if (obj is PgpMarker)
                    {
                        obj = objectFactory.NextPgpObject();
                    }
                    // The branches cover the forms a message can start with: encrypted,
                    // compressed, one-pass signed, signature-first signed, or plain literal data.
                    if (obj is PgpEncryptedDataList)
                    {
                        var encryptedDataList = (PgpEncryptedDataList)obj;
                        // privateKeyStream and privateKeyPassword are the only key material passed
                        // here; the other arguments are false or null.
                        ret = this.ParseEncryptedDataTo(encryptedDataList, false, null, privateKeyStream, privateKeyPassword, null, outputFolderName);
                    }
                    else if (obj is PgpCompressedData)
                    {
                        var compressedData = (PgpCompressedData)obj;
                        // The compressed, signed and literal branches pass neither the key stream
                        // nor the password.
                        ret = this.ParseCompressedDataTo(compressedData, false, null, null, outputFolderName);
                    }
                    else if (obj is PgpOnePassSignatureList)
                    {
                        var onePassSigList = (PgpOnePassSignatureList)obj;
                        // The object factory is passed along so the helper can keep reading the
                        // packets that follow the signature list.
                        ret = this.ParseSignedDataTo(onePassSigList, objectFactory, null, null, outputFolderName);
                    }
                    else if (obj is PgpSignatureList)
                    {
                        var sigList = (PgpSignatureList)obj;
                        // Signature-first messages go to the version 3 parser, which likewise
                        // receives the factory for the remaining packets.
                        ret = this.ParseSignedDataVersion3To(sigList, objectFactory, null, null, outputFolderName);
                    }
                    else if (obj is PgpLiteralData)
                    {
                        var literalData = (PgpLiteralData)obj;
                        ret = this.ParseLiteralDataTo(literalData, null, outputFolderName);
                    }
                    else
                    {
                        // A null object means the stream ended before any packet; any other
                        // unrecognised object is reported with its ToString text.
                        if (obj == null)
                        {
                            throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
                        }
                        throw new NonPGPDataException("Unknown message format: " + obj);
                    }
                }
                return ret;
            }
            catch (PgpException pgpEx)
            {
                // Converts BouncyCastle's PgpException into the library's own exception;
                // exceptions that are not PgpException, such as an IOException from the
                // marker-skipping read, pass through unchanged.
                throw BaseLib.newPGPException(pgpEx);
            }
        }

        /// <summary>
        /// Path overload: both files stay open until DecryptStreamInFolder returns and are disposed
        /// in reverse order of opening, even when it throws.
        /// </summary>
        public string[] DecryptTo(string encryptedFileName, string privateKeyFileName, string privateKeyPassword, string outputFolderName)
        {
            using (Stream encryptedPGPStream = File.OpenRead(encryptedFileName))
            {
                using (Stream privateKeyStream = File.OpenRead(privateKeyFileName))
                {
                    return DecryptStreamInFolder(encryptedPGPStream, privateKeyStream, privateKeyPassword, outputFolderName);
                }
            }
        }

        /// <summary>
        /// Key-store variant: only the encrypted file is opened here; keyStore goes to the KeyStore
        /// overload of DecryptStreamInFolder.
        /// </summary>
        public string[] DecryptTo(string encryptedFileName, KeyStore keyStore, string privateKeyPassword, string outputFolderName)
        {
            using (Stream encryptedPGPStream = File.OpenRead(encryptedFileName))
            {
                return DecryptStreamInFolder(encryptedPGPStream, keyStore, privateKeyPassword, outputFolderName);
            }
        }

        /// <summary>
        /// Same as the path-based DecryptTo but opens through FileInfo; a missing file surfaces as
        /// FileNotFoundException from OpenRead before any decryption starts.
        /// </summary>
        public string[] DecryptFileInFolder(string encryptedFileName, string privateKeyFileName, string privateKeyPassword, string outputFolderName)
        {
            var encryptedFile = new FileInfo(encryptedFileName);
            var privateKeyFile = new FileInfo(privateKeyFileName);
            using (Stream encryptedPGPStream = encryptedFile.OpenRead())
            {
                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                {
                    return DecryptStreamInFolder(encryptedPGPStream, privateKeyStream, privateKeyPassword, outputFolderName);
                }
            }
        }

        /// <summary>
        /// KeyStore counterpart of the FileInfo overload; the encrypted stream is disposed before
        /// the result is returned.
        /// </summary>
        public string[] DecryptFileInFolder(string encryptedFileName, KeyStore keyStore, string privateKeyPassword, string outputFolderName)
        {
            var encryptedFile = new FileInfo(encryptedFileName);
            string[] result;
            using (Stream encryptedPGPStream = encryptedFile.OpenRead())
            {
                result = DecryptStreamInFolder(encryptedPGPStream, keyStore, privateKeyPassword, outputFolderName);
            }
            return result;
        }

        /// <summary>
        /// Decrypts to a single output file through DecryptStream with a key store and returns
        /// whatever DecryptStream returns.
        /// </summary>
        public string DecryptFile(string encryptedFileName, KeyStore keyStore, string privateKeyPassword, string outputFileName)
        {
            string result;
            try
            {
                using (Stream encryptedPGPStream = File.OpenRead(encryptedFileName))
                {
                    // File.Create creates or truncates the output before decryption begins, so a
                    // failed run would otherwise leave a partial or empty file.
                    using (Stream outputStream = File.Create(outputFileName))
                    {
                        result = DecryptStream(encryptedPGPStream, keyStore, privateKeyPassword, outputStream);
                    }
                }
            }
            catch (PgpException ex)
            {
                // The catch sits outside both using blocks, so the streams are already disposed
                // and File.Delete can remove the partial output; only PgpException triggers this
                // cleanup, other exceptions leave the file in place.
                File.Delete(outputFileName);
                throw BaseLib.newPGPException(ex);
            }
            return result;
        }

        /// <summary>
        /// privateKeyAscii has two meanings: if it names an existing file it is read as a key file,
        /// otherwise its characters are taken as the key itself. Example: "keys/secret.asc" present
        /// on disk goes to the FileInfo overload, while a string beginning with an armor header is
        /// no existing path and is converted to bytes below.
        /// </summary>
        public string DecryptString(string encryptedString, string privateKeyAscii, string privateKeyPassword)
        {
            if (File.Exists(privateKeyAscii))
            {
                return DecryptString(encryptedString, new FileInfo(privateKeyAscii), privateKeyPassword);
            }
            string result;
            // The key text is turned into bytes with BaseLib.AsciiGetBytes, which fits armored key
            // text, and fed to the Stream overload.
            using (Stream privateKeyStream = new MemoryStream(BaseLib.AsciiGetBytes(privateKeyAscii)))
            {
                result = DecryptString(encryptedString, privateKeyStream, privateKeyPassword);
            }
            return result;
        }

        /// <summary>
        /// Decrypts an armored or binary message held in a string, taking private keys from
        /// keyStore, and returns the recovered content decoded as UTF-8.
        /// </summary>
        public string DecryptString(string encryptedString, KeyStore keyStore, string privateKeyPassword)
        {
            try
            {
                // The message string becomes bytes via BaseLib.AsciiGetBytes; the output buffer
                // starts at 1 MiB capacity and grows if the plaintext is larger.
                using (var inputStream = new MemoryStream(BaseLib.AsciiGetBytes(encryptedString)))
                {
                    using (var decoderStream = PgpUtilities.GetDecoderStream(inputStream))
                    {
                        using (var memoryStream = new MemoryStream(1048576))
                        {
                            // Clear-signed text is not a packet sequence the object factory can
                            // read, so ClearSignedHelper.simpleExtract copies the signed text into
                            // the buffer and it is returned at once, bypassing the signature
                            // parsers.
                            if (decoderStream is ArmoredInputStream)
                            {
                                var armoredCertInput = (ArmoredInputStream)decoderStream;
                                if (armoredCertInput.IsClearText())
                                {
                                    var helper = new ClearSignedHelper();
                                    helper.simpleExtract(armoredCertInput, memoryStream);
                                    return BaseLib.UTF8GetString(memoryStream.ToArray());
                                }
                            }
                            // Unlike the Stream-key overload, this first read is not wrapped, so
                            // unreadable input surfaces as whatever exception the object factory
                            // throws.
                            var objectFactory = new PgpObjectFactory(decoderStream);
                            object obj = objectFactory.NextPgpObject();
                            if (obj is PgpMarker)
                            {
                                obj = objectFactory.NextPgpObject();
                            }
                            bool verified;
                            if (obj is PgpEncryptedDataList)
                            {
                                var encryptedDataList = (PgpEncryptedDataList)obj;
                                // The key store is the source of private keys here, so the key
                                // stream slot is null while the password is still passed.
                                this.ParseEncryptedData(encryptedDataList, false, out verified, keyStore, null, privateKeyPassword, null, memoryStream);
                            }
                            else if (obj is PgpCompressedData)
                            {
                                var compressedData = (PgpCompressedData)obj;
                                // The compressed branch also receives keyStore, whereas the signed
                                // and literal branches get null in both key slots.
                                this.ParseCompressedData(compressedData, false, out verified, keyStore, null, memoryStream);
                            }
                            else if (obj is PgpOnePassSignatureList)
                            {
                                var onePassSigList = (PgpOnePassSignatureList)obj;
                                this.ParseSignedData(onePassSigList, objectFactory, null, null, memoryStream);
                            }
                            else if (obj is PgpSignatureList)
                            {
                                var sigList = (PgpSignatureList)obj;
                                this.ParseSignedDataVersion3(sigList, objectFactory, null, null, memoryStream);
                            }
                            else if (obj is PgpLiteralData)
                            {
                                var literalData = (PgpLiteralData)obj;
                                this.ParseLiteralData(literalData, memoryStream);
                            }
                            else
                            {
                                if (obj == null)
                                {
                                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
                                }
                                throw new NonPGPDataException("Unknown message format: " + obj);
                            }
                            // ToArray copies only the bytes written, not the unused capacity of
                            // the buffer, before UTF-8 decoding.
                            return BaseLib.UTF8GetString(memoryStream.ToArray());
                        }
                    }
                }
            }
            catch (PgpException ex)
            {
                throw BaseLib.newPGPException(ex);
            }
        }

        /// <summary>
        /// Passphrase-only decryption of a string: DecryptStreamPBE writes the plaintext into a 1
        /// MiB-capacity buffer, and the stream overload of BaseLib.UTF8GetString turns that buffer
        /// into text.
        /// </summary>
        public string DecryptStringPBE(string encryptedString, string password)
        {
            using (Stream inputStream = new MemoryStream(BaseLib.AsciiGetBytes(encryptedString)))
            {
                using (var memoryStream = new MemoryStream(1048576))
                {
                    this.DecryptStreamPBE(inputStream, password, memoryStream);
                    return BaseLib.UTF8GetString(memoryStream);
                }
            }
        }

        /// <summary>
        /// Same flow as the KeyStore overload, but the private key comes as a stream and an
        /// IOException on the first packet read becomes NonPGPDataException.
        /// </summary>
        public string DecryptString(string encryptedString, Stream privateKeyStream, string privateKeyPassword)
        {
            try
            {
                using (var inputStream = new MemoryStream(BaseLib.AsciiGetBytes(encryptedString)))
                {
                    using (var decoderStream = PgpUtilities.GetDecoderStream(inputStream))
                    {
                        using (var memoryStream = new MemoryStream(1048576))
                        {
                            if (decoderStream is ArmoredInputStream)
                            {
                                var armoredCertInput = (ArmoredInputStream)decoderStream;
                                if (armoredCertInput.IsClearText())
                                {
                                    var helper = new ClearSignedHelper();
                                    helper.simpleExtract(armoredCertInput, memoryStream);
                                    return BaseLib.UTF8GetString(memoryStream.ToArray());
                                }
                            }
                            var objectFactory = new PgpObjectFactory(decoderStream);
                            object obj;
                            try
                            {
                                obj = objectFactory.NextPgpObject();
                            }
                            catch (IOException ioEx)
                            {
                                throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioEx);
                            }
                            if (obj is PgpMarker)
                            {
                                obj = objectFactory.NextPgpObject();
                            }
                            bool verified;
                            if (obj is PgpEncryptedDataList)
                            {
                                var encryptedDataList = (PgpEncryptedDataList)obj;
                                // privateKeyStream supplies the secret key here, so the key store
                                // slot is null.
                                this.ParseEncryptedData(encryptedDataList, false, out verified, null, privateKeyStream, privateKeyPassword, null, memoryStream);
                            }
                            else if (obj is PgpCompressedData)
                            {
                                var compressedData = (PgpCompressedData)obj;
                                // No key is needed to unpack compressed, signed or literal data,
                                // so every key slot is null in these branches.
                                this.ParseCompressedData(compressedData, false, out verified, null, null, memoryStream);
                            }
                            else if (obj is PgpOnePassSignatureList)
                            {
                                var onePassSigList = (PgpOnePassSignatureList)obj;
                                this.ParseSignedData(onePassSigList, objectFactory, null, null, memoryStream);
                            }
                            else if (obj is PgpSignatureList)
                            {
                                var sigList = (PgpSignatureList)obj;
                                this.ParseSignedDataVersion3(sigList, objectFactory, null, null, memoryStream);
                            }
                            else if (obj is PgpLiteralData)
                            {
                                var literalData = (PgpLiteralData)obj;
                                this.ParseLiteralData(literalData, memoryStream);
                            }
                            else
                            {
                                if (obj == null)
                                {
                                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
                                }
                                throw new NonPGPDataException("Unknown message format: " + obj);
                            }
                            return BaseLib.UTF8GetString(memoryStream.ToArray());
                        }
                    }
                }
            }
            catch (PgpException ex)
            {
                throw BaseLib.newPGPException(ex);
            }
        }

        /// <summary>
        /// Opens privateKeyFile for the duration of the Stream overload call and disposes it
        /// afterwards.
        /// </summary>
        public string DecryptString(string encryptedString, FileInfo privateKeyFile, string privateKeyPassword)
        {
            string result;
            using (Stream privateKeyStream = privateKeyFile.OpenRead())
            {
                result = DecryptString(encryptedString, privateKeyStream, privateKeyPassword);
            }
            return result;
        }

        [Obsolete("Use EncryptFilePBE instead")]
        public void EncryptFile(string dataFileName, string publicKeyFileName, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // Forwards unchanged to EncryptFilePBE, which encrypts to both the public key and the
            // passphrase.
            EncryptFilePBE(dataFileName, publicKeyFileName, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
        }

        public void EncryptFilePBE(string dataFileName, string publicKeyFileName, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // The public key stream stays open until encryption has finished, then is disposed.
            using (Stream pubKey = File.OpenRead(publicKeyFileName))
            {
                EncryptFilePBE(dataFileName, pubKey, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
            }
        }

        /// <summary>
        /// The literal packet's file name is FileInfo.Name, the bare name without directory, so
        /// data/in/report.txt is recorded as report.txt.
        /// </summary>
        public void EncryptFilePBE(string dataFileName, Stream publicKeyStream, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            try
            {
                // The output file is created before the data file is opened; on PgpException it is
                // deleted after both streams have been disposed by leaving their using blocks.
                using (Stream outputStream = File.Create(outputFileName))
                {
                    using (Stream dataStream = File.OpenRead(dataFileName))
                    {
                        var fileInfo = new FileInfo(dataFileName);
                        EncryptStreamPBE(dataStream, fileInfo.Name, publicKeyStream, passphrase, outputStream, asciiArmor, withIntegrityCheck);
                    }
                }
            }
            catch (PgpException ex)
            {
                File.Delete(outputFileName);
                throw BaseLib.newPGPException(ex);
            }
        }

        /// <summary>
        /// Builds the packet layers: encryption around optional compression around a literal data
        /// packet, with an optional armor wrapper outside. When publicKeyStream is given, both the
        /// key and the passphrase are added as methods, so the session key can be recovered with
        /// either one.
        /// </summary>
        public void EncryptStreamPBE(Stream dataStream, string fileNameLabel, Stream publicKeyStream, string passphrase, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            Stream originalOutputStream = null;
            // A null or empty label is replaced by CONSOLE before it is written into the literal
            // packet.
            if (fileNameLabel == null || string.Empty.Equals(fileNameLabel))
            {
                fileNameLabel = CONSOLE;
            }
            // With armor, every later write goes through the ArmoredOutputStream; the finally
            // block hands this wrapper to BaseLib.CloseAsciiStream after the inner layers are
            // closed.
            if (asciiArmor)
            {
                originalOutputStream = outputStream;
                outputStream = new ArmoredOutputStream(originalOutputStream);
                SetAsciiVersionHeader(outputStream);
            }
            try
            {
                PgpPublicKey pgpPublicKey = null;
                // The instance's cypher setting is only the default: a supplied public key
                // overrides it with PreferredCypher, so the key's preference wins over the
                // configured value.
                var symmetricKeyAlgorithmTag = ParseSymmetricAlgorithm(cypher.ToString());
                if (publicKeyStream != null)
                {
                    pgpPublicKey = ReadPublicKeyForEncryption(publicKeyStream);
                    symmetricKeyAlgorithmTag = PreferredCypher(pgpPublicKey);
                }
                // withIntegrityCheck selects the integrity-protected form of the encrypted packet;
                // a fresh SecureRandom supplies the randomness for the session key.
                var pgpEncryptedDataGenerator = new PgpEncryptedDataGenerator(symmetricKeyAlgorithmTag, withIntegrityCheck, new SecureRandom());
                if (pgpPublicKey != null)
                {
                    pgpEncryptedDataGenerator.AddMethod(pgpPublicKey);
                }
                // The passphrase is added in every case, after the key when there is one; a null
                // passphrase throws NullReferenceException from ToCharArray.
                pgpEncryptedDataGenerator.AddMethod(passphrase.ToCharArray());
                // Passing a buffer makes the generator write the output in chunks of up to the
                // buffer's 1 MiB size, so the plaintext length need not be known in advance; the
                // literal generator below is opened the same way.
                using (Stream encryptedOut = pgpEncryptedDataGenerator.Open(outputStream, new byte[1048576]))
                {
                    // Compression follows the same rule as the cipher: the configured compression
                    // setting unless the public key's PreferredCompression overrides it.
                    CompressionAlgorithmTag compressionAlgorithmTag = ParseCompressionAlgorithm(compression.ToString());
                    if (pgpPublicKey != null)
                    {
                        compressionAlgorithmTag = PreferredCompression(pgpPublicKey);
                    }
                    var pgpCompressedDataGenerator = new PgpCompressedDataGenerator(compressionAlgorithmTag);
                    var pgpLiteralDataGenerator = new PgpLiteralDataGenerator();
                    // With no compression the literal stream is opened straight on the encrypted
                    // stream and no compressed packet is written; otherwise the compressed
                    // generator's stream sits between them.
                    if (compressionAlgorithmTag.Equals(CompressionAlgorithmTag.Uncompressed))
                    {
                        // The literal packet records GetContentType(), the label and the current
                        // UTC time.
                        using (Stream literalOut = pgpLiteralDataGenerator.Open(encryptedOut, GetContentType(), fileNameLabel, DateTime.UtcNow, new byte[1048576]))
                        {
                            BaseLib.PipeAll(dataStream, literalOut);
                        }
                    }
                    else
                    {
                        using (Stream literalOut = pgpLiteralDataGenerator.Open(pgpCompressedDataGenerator.Open(encryptedOut), GetContentType(), fileNameLabel, DateTime.UtcNow, new byte[1048576]))
                        {
                            BaseLib.PipeAll(dataStream, literalOut);
                        }
                    }
                    // Closing the compressed generator after the literal stream is disposed
                    // finishes the compressed layer before encryptedOut's using block closes the
                    // encrypted packet.
                    pgpCompressedDataGenerator.Close();
                }
            }
            catch (PgpException ex)
            {
                throw BaseLib.newPGPException(ex);
            }
            finally
            {
                // Runs on success and on failure, so the armor wrapper is handed to
                // CloseAsciiStream even when encryption threw.
                if (asciiArmor)
                {
                    BaseLib.CloseAsciiStream(outputStream);
                }
            }
        }

        /// <summary>
        /// Passphrase-only encryption with withIntegrityCheck set to false.
        /// </summary>
        public void EncryptStreamPBE(Stream dataStream, string fileNameLabel, string passphrase, Stream outputStream, bool asciiArmor)
        {
            EncryptStreamPBE(dataStream, fileNameLabel, passphrase, outputStream, asciiArmor, false);
        }

        /// <summary>
        /// Passphrase-only variant of the layering above: cipher and compression come solely from
        /// the instance settings, since no key preferences can override them.
        /// </summary>
        public void EncryptStreamPBE(Stream dataStream, string fileNameLabel, string passphrase, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            Stream originalOutputStream = null;
            if (fileNameLabel == null || string.Empty.Equals(fileNameLabel))
            {
                fileNameLabel = CONSOLE;
            }
            if (asciiArmor)
            {
                originalOutputStream = outputStream;
                outputStream = new ArmoredOutputStream(originalOutputStream);
                SetAsciiVersionHeader(outputStream);
            }
            try
            {
                var symmetricKeyAlgorithmTag = ParseSymmetricAlgorithm(cypher.ToString());
                var pgpEncryptedDataGenerator = new PgpEncryptedDataGenerator(symmetricKeyAlgorithmTag, withIntegrityCheck, new SecureRandom());
                pgpEncryptedDataGenerator.AddMethod(passphrase.ToCharArray());
                using (Stream encryptedOut = pgpEncryptedDataGenerator.Open(outputStream, new byte[1048576]))
                {
                    CompressionAlgorithmTag compressionAlgorithmTag = ParseCompressionAlgorithm(compression.ToString());
                    var pgpCompressedDataGenerator = new PgpCompressedDataGenerator(compressionAlgorithmTag);
                    var pgpLiteralDataGenerator = new PgpLiteralDataGenerator();
                    if (compressionAlgorithmTag.Equals(CompressionAlgorithmTag.Uncompressed))
                    {
                        using (Stream literalOut = pgpLiteralDataGenerator.Open(encryptedOut, GetContentType(), fileNameLabel, DateTime.UtcNow, new byte[1048576]))
                        {
                            BaseLib.PipeAll(dataStream, literalOut);
                        }
                    }
                    else
                    {
                        using (Stream literalOut = pgpLiteralDataGenerator.Open(pgpCompressedDataGenerator.Open(encryptedOut), GetContentType(), fileNameLabel, DateTime.UtcNow, new byte[1048576]))
                        {
                            BaseLib.PipeAll(dataStream, literalOut);
                        }
                    }
                    pgpCompressedDataGenerator.Close();
                }
            }
            catch (PgpException ex)
            {
                throw BaseLib.newPGPException(ex);
            }
            finally
            {
                if (asciiArmor)
                {
                    BaseLib.CloseAsciiStream(outputStream);
                }
            }
        }

        [Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
        public void EncryptStreamPBE(Stream dataStream, Stream publicKeyStream, string passphrase, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            // Forwards with CONSOLE as the literal file name.
            EncryptStreamPBE(dataStream, CONSOLE, publicKeyStream, passphrase, outputStream, asciiArmor, withIntegrityCheck);
        }

        public void EncryptFilePBE(string dataFileName, string passphrase, string outputFileName, bool asciiArmor)
        {
            // Path convenience overload; withIntegrityCheck defaults to false.
            EncryptFilePBE(new FileInfo(dataFileName), passphrase, new FileInfo(outputFileName), asciiArmor, false);
        }

        public void EncryptFilePBE(FileInfo dataFile, string passphrase, FileInfo outputFile, bool asciiArmor)
        {
            EncryptFilePBE(dataFile, passphrase, outputFile, asciiArmor, false);
        }

        public void EncryptFilePBE(string dataFileName, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            EncryptFilePBE(new FileInfo(dataFileName), passphrase, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypts a file or a whole directory with a passphrase. A directory is first packed into
        /// a tar file in the temporary folder, which is then encrypted in its place and deleted
        /// afterwards.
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
            var inputFile = dataFile;
            // Example: with outputFile secrets.pgp the archive is secrets.tar in the temp folder,
            // and that name is recorded as the literal file name; the tar is closed before
            // encryption reopens it for reading.
            if ((dataFile.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                var tarOutput = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");
                var tarFile = new FileInfo(tarOutput);
                var tarWriter = new TarWriter(tarFile.Create());
                tarWriter.writeFileEntry(new TarEntry(dataFile));
                tarWriter.close();
                inputFile = tarFile;
            }
            try
            {
                using (Stream dataStream = inputFile.OpenRead())
                {
                    using (Stream outputStream = outputFile.Create())
                    {
                        EncryptStreamPBE(dataStream, inputFile.Name, passphrase, outputStream, asciiArmor, withIntegrityCheck);
                    }
                }
            }
            finally
            {
                // Reference comparison: inputFile differs from dataFile only when the tar branch
                // replaced it, so only the temporary archive is deleted and never the caller's own
                // file.
                if (inputFile != dataFile)
                {
                    inputFile.Delete();
                }
            }
        }

        public void EncryptFolderPBE(FileInfo folder, string passphrase, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            // Alias for EncryptFilePBE, which already archives directories before encrypting.
            EncryptFilePBE(folder, passphrase, outputFile, asciiArmor, withIntegrityCheck);
        }

        public void EncryptFile(FileInfo dataFile, FileInfo publicKeyFile, FileInfo outputFile)
        {
            // Single-recipient convenience overloads; missing flags default to no armor and no
            // integrity check.
            EncryptFile(dataFile, publicKeyFile, outputFile, false, false);
        }

        public void EncryptFile(string dataFile, string publicKeyFile, string outputFile, bool asciiArmor)
        {
            EncryptFile(dataFile, publicKeyFile, outputFile, asciiArmor, false);
        }

        public void EncryptFile(FileInfo dataFile, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor)
        {
            EncryptFile(dataFile, publicKeyFile, outputFile, asciiArmor, false);
        }

        public void EncryptFile(string dataFile, string publicKeyFile, string outputFile)
        {
            EncryptFile(dataFile, publicKeyFile, outputFile, false, false);
        }

        /// <summary>
        /// Checks arguments, then wraps the single data and key file in one-element arrays for
        /// EncryptFiles, which encrypts one file directly without a tar step.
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
            EncryptFiles(new FileInfo[]
            {
                dataFile
            }, new FileInfo[]
            {
                publicKeyFile
            }, outputFile, asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Encrypts one or more files for the keys in publicKeyFiles by passing the prepared input
        /// to InternalEncryptFile.
        /// </summary>
        public void EncryptFiles(FileInfo[] dataFiles, FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            // An empty array is rejected; a null array fails at Length with
            // NullReferenceException.
            if (dataFiles.Length == 0)
            {
                throw new ArgumentException("Please specify at least one file to be encrypted.");
            }
            var isTarArchive = false;
            var inputFile = dataFiles[0];
            FileInfo tarFile = null;
            // Several files are bundled into a temp tar named after the output file, so out.pgp
            // gives out.tar in the temp folder; a single file is used as is, and isTarArchive
            // tells InternalEncryptFile which case applies.
            if (dataFiles.Length > 1)
            {
                isTarArchive = true;
                var tarOutput = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");
                tarFile = new FileInfo(tarOutput);
                var tarWriter = new TarWriter(tarFile.Create());
                foreach (var dataFile in dataFiles)
                {
                    tarWriter.writeFileEntry(new TarEntry(dataFile));
                }
                tarWriter.close();
                inputFile = tarFile;
            }
            // ContentType is instance state; it is saved, forced to Binary for a tar archive, and
            // restored in finally so the caller's setting comes back even after a failure.
            var contentType = ContentType;
            try
            {
                if (isTarArchive)
                {
                    ContentType = ContentDataType.Binary;
                }
                InternalEncryptFile(inputFile, publicKeyFiles, outputFile, asciiArmor, withIntegrityCheck, isTarArchive);
            }
            finally
            {
                ContentType = contentType;
                if (tarFile != null)
                {
                    // Only the temporary archive is deleted; the caller's data files stay in
                    // place.
                    tarFile.Delete();
                }
            }
        }

        /// <summary>
        /// Wraps key paths, then data paths, in FileInfo objects without checking that they exist,
        /// and forwards to the FileInfo overload.
        /// </summary>
        public void EncryptFiles(string[] dataFiles, string[] publicKeyFiles, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            IList publicKeyList = BaseLib.CreateArrayList();
            var fileNames = publicKeyFiles;
            for (var i = 0; i < fileNames.Length; i++)
            {
                var fileInfo = new FileInfo(fileNames[i]);
                publicKeyList.Add(fileInfo);
            }
            var publicKeyFileInfos = BaseLib.ToArray<FileInfo>(publicKeyList);
            IList dataFileList = BaseLib.CreateArrayList();
            fileNames = dataFiles;
            for (var i = 0; i < fileNames.Length; i++)
            {
                dataFileList.Add(new FileInfo(fileNames[i]));
            }
            var dataFileInfos = BaseLib.ToArray<FileInfo>(dataFileList);
            EncryptFiles(dataFileInfos, publicKeyFileInfos, new FileInfo(outputFileName), asciiArmor, withIntegrityCheck);
        }

        /// <summary>
        /// Key-store variant: recipient keys are resolved first, so any exception there occurs
        /// before a temporary archive exists; the tar and ContentType handling then match the
        /// FileInfo overload.
        /// </summary>
        public void EncryptFiles(string[] dataFiles, KeyStore keyStore, string[] recipientUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            if (dataFiles.Length == 0)
            {
                throw new ArgumentException("Please specify at least one file to be encrypted.");
            }
            IList publicKeyList = BaseLib.CreateArrayList();
            var names = recipientUserIds;
            for (var i = 0; i < names.Length; i++)
            {
                var userId = names[i];
                // Each user ID gets its own ring stream, read by ReadPublicKeyForEncryption and
                // disposed before the next ID is handled.
                using (Stream publicRingStream = createPublicRingStream(keyStore, userId))
                {
                    var pgpPublicKey = ReadPublicKeyForEncryption(publicRingStream);
                    publicKeyList.Add(pgpPublicKey);
                }
            }
            var publicKeys = BaseLib.ToArray<PgpPublicKey>(publicKeyList);
            IList dataFileList = BaseLib.CreateArrayList();
            names = dataFiles;
            for (var i = 0; i < names.Length; i++)
            {
                dataFileList.Add(new FileInfo(names[i]));
            }
            var fileInfos = BaseLib.ToArray<FileInfo>(dataFileList);
            var isTarArchive = false;
            // The length check at the top ensures element 0 exists.
            var inputFile = fileInfos[0];
            FileInfo tarFile = null;
            if (dataFiles.Length > 1)
            {
                isTarArchive = true;
                // The archive name comes from outputFileName with its extension removed, as in the
                // FileInfo overload.
                var path = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFileName) + ".tar");
                tarFile = new FileInfo(path);
                var tarWriter = new TarWriter(tarFile.Create());
                foreach (var dataFile in fileInfos)
                {
                    tarWriter.writeFileEntry(new TarEntry(dataFile));
                }
                tarWriter.close();
                inputFile = tarFile;
            }
            // Same save, override and restore of ContentType as in the FileInfo overload.
            var contentType = ContentType;
            try
            {
                if (isTarArchive)
                {
                    ContentType = ContentDataType.Binary;
                }
                var outputFile = new FileInfo(outputFileName);
                InternalEncryptFile(inputFile, publicKeys, outputFile, asciiArmor, withIntegrityCheck, isTarArchive);
            }
            finally
            {
                ContentType = contentType;
                if (tarFile != null)
                {
                    tarFile.Delete();
                }
            }
        }
    }
}

using System;
using System.IO;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;

using CalvoRia.BC;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Represents a tool for encryption/decryption using the Open PGP format
    /// </summary>
    public partial class PGPLib
    {
        #region From String / To String / From File / To File / To Stream

        /// <summary>
        /// Method encrypting a stream of data with a public key defined by from 
        /// an external key ring file and default keyId, and optionally ASCII armoring the result.
        /// </summary>
        /// <param name="dataStream">Plain data stream to encrypt</param>
        /// <param name="internalFileName">The name of the encrypted content, if not provided this will default to _CONSOLE which is not consistent with Unix/Linux/Java versions naming policy</param>
        /// <param name="keyStore">The key store object containing the public encryption key</param>
        /// <param name="keyId">The id of the OpenPGP public key in the public key ring</param>
        /// <param name="outputStream">Output stream containing the encryped data</param>
        /// <param name="asciiArmor">Flag to indicate if the returned data is in ASCII armored format</param>
        public void EncryptStream(Stream dataStream, String internalFileName, KeyStore keyStore, long keyId, Stream outputStream, bool asciiArmor)
        {
            // A one-key public ring is built from the key store for the given key id and parsed
            // back to get the encryption key.
            var publicKeyRingStream = createPublicRingStream(keyStore, keyId);
            var key = ReadPublicKeyForEncryption(publicKeyRingStream);            
            // This encrypts for a single recipient, and the data is not signed.
            InternalEncryptStream(dataStream, internalFileName, new[] {key}, outputStream, asciiArmor, false, false);
        }

        /// <summary>
        /// Method encrypting a stream of data with a public key defined by from 
        /// an external key ring file and default keyId, and optionally ASCII armoring the result.
        /// </summary>
        /// <param name="dataStream">Plain data stream to encrypt</param>
        /// <param name="keyStore">The key store object containing the public encryption key</param>
        /// <param name="keyId">The id of the OpenPGP public key in the public key ring</param>
        /// <param name="outputStream">Output stream containing the encryped data</param>
        /// <param name="asciiArmor">Flag to indicate if the returned data is in ASCII armored format</param>
        [Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
        public void EncryptStream(Stream dataStream, KeyStore keyStore, long keyId, Stream outputStream, bool asciiArmor)
        {
            // CONSOLE is used as the internal file name when the caller gives none.
            EncryptStream(dataStream, CONSOLE, keyStore, keyId, outputStream, asciiArmor);
        }

        #endregion

        /// <summary>
        /// Encrypts the input file with an external public key file and signs
        /// it with the private key file in ASCII armored format
        /// </summary>
        /// <param name="inputFile">The file to encrypt and sign</param>
        /// <param name="privateKeyFile">The key ring file containing the OpenPGP private key</param>
        /// <param name="password">The password to access the private key and to sign the input file</param>
        /// <param name="publicKeyFile">The key ring file containing the OpenPGP public key</param>
        /// <param name="outputFile">The encrypted and signed output file</param>
        /// <param name="asciiArmor">Flag to indicate if the output file should be ASCII armored format</param>
        /// <param name="withIntegrityCheck">Flag to indicate if MDC is going to be used</param>
        /// <remarks>When asciiArmor is true, this can lead to difficulties with PGP versions
        /// prior to PGP 8. These versions need another line that contains the file name.</remarks>
        public void SignAndEncryptFile(FileInfo inputFile, FileInfo privateKeyFile, string password, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
        {
            // Set only on failure. Successful output is kept.
            bool exceptionThrown = false;
            bool outputCreated = false;
            try
            {
                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                {
                    using (Stream publicKeyStream = publicKeyFile.OpenRead())
                    {
                        using (Stream encryptedOutputStream = outputFile.Create())
                        {
                            outputCreated = true;
                            // inputFile.Name, without its directory, becomes the internal file
                            // name.
                            SignAndEncryptFile(inputFile.FullName, inputFile.Name, privateKeyStream, password, publicKeyStream, encryptedOutputStream, asciiArmor, withIntegrityCheck);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                exceptionThrown = outputCreated;
                // The flag lets the finally block delete the output after the using blocks above
                // have closed the output stream. Deleting while the stream is still open could
                // fail because the file is still in use.
                throw e;
            }
            finally
            {
                if (exceptionThrown)
                {
                    // Removes the partial output so a failed run leaves no truncated file.
                    // File.Delete does not throw if the file was never created.
                    File.Delete(outputFile.FullName);
                }
            }
        }

        /// <summary>
        ///    Encrypts the input file with an external public key file and signs
        ///    it with the private key file in ASCII armored format. This method
        ///    is 100% backward compatible with the versions of the library prior 2.0
        /// </summary>
        /// <param name="inputFile">The file to encrypt and sign</param>
        /// <param name="privateKeyFile">The key ring file containing the OpenPGP private key</param>
        /// <param name="password">The password to access the private key and to sign the input file</param>
        /// <param name="publicKeyFile">The key ring file containing the OpenPGP public key</param>
        /// <param name="outputFile">The encrypted and signed output file</param>
        /// <param name="asciiArmor">Flag to indicate if the output file should be ASCII armored format</param>
        /// <remarks>When asciiArmor is true, this can lead to difficulties with PGP versions
        /// prior to PGP 8. These versions need another line that contains the file name.</remarks>
        public void SignAndEncryptFileV3(FileInfo inputFile, FileInfo privateKeyFile, string password, FileInfo publicKeyFile, FileInfo outputFile, bool asciiArmor)
        {
            bool exceptionThrown = false;
            bool outputCreated = false;
            try
            {
                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                {
                            using (Stream publicKeyStream = publicKeyFile.OpenRead())
                        {
                            using (Stream encryptedOutputStream = outputFile.Create())
                            {
                                outputCreated = true;
                                // inputFile.Name, without its directory, becomes the internal file
                                // name.
                                SignAndEncryptFileV3(inputFile.FullName, inputFile.Name, privateKeyStream, password, publicKeyStream, encryptedOutputStream, asciiArmor);
                            }
                    }
                }
            }
            catch (Exception e)
            {
                exceptionThrown = outputCreated;
                throw e;
            }
            finally
            {
                if (exceptionThrown)
                {
                    // Runs after the output stream is disposed, so the file is no longer held open
                    // when it is deleted.
                    File.Delete(outputFile.FullName);
                }
            }
        }

        /// <summary>
        /// Encrypts byte[] stored in inputString and signs them private key stored into privateKey. 
        /// </summary>
        /// <param name="inputString">The input string to be encrypted with external named keys, the resulting output is base64 encoded</param>
        /// <param name="privateKey">The file name of the private key ring file containing the OpenPGP private key</param>
        /// <param name="password">The password to access the private key and to sign the input string</param>
        /// <param name="publicKey">The file name of the public key ring file containing the OpenPGP public key</param>
        /// <returns>The base64 encoded encrypted and signed output string</returns>
        public string SignAndEncryptString(string inputString, string privateKey, string password, string publicKey)
        {
            // Only when both arguments name existing files are they read as key ring files.
            // Otherwise both strings are taken as the key material itself, converted to ASCII
            // bytes, so a path to a missing file falls through and is parsed as key text.
            if (File.Exists(privateKey) && File.Exists(publicKey))
            {
                // if the passed keys are seen as valid file names - lets use the overload with the FILEs
                // we do this to stay 100% backward compatible
                return SignAndEncryptString(inputString, new FileInfo(privateKey), password, new FileInfo(publicKey));
            }

            // The string overloads always use integrity protection and binary, unarmored output.
            const bool integrityCheck = true;
            const bool asciiArmor = false;
            using (MemoryStream input = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(inputString)))
            {
                // The 1 MB figure is only the initial capacity. The MemoryStream grows if the
                // output is larger.
                using (MemoryStream output = new MemoryStream(1024 * 1024))
                {
                    // Here the argument is key text, not a path, and it is read as ASCII bytes.
                    using (Stream privateKeyStream = new MemoryStream(CalvoRia.BC.BaseLib.AsciiGetBytes(privateKey)))
                    {
                        using (Stream publicKeyStream = new MemoryStream(CalvoRia.BC.BaseLib.AsciiGetBytes(publicKey)))
                        {
                            // String input is always labelled "text.txt". The timestamp uses local
                            // time, while the file overloads use UtcNow.
                            InternalSignAndEncryptStream(input, "text.txt", privateKeyStream, password, string.Empty, new[] { publicKeyStream }, output, DateTime.Now, integrityCheck, asciiArmor);
                        }
                    }

                    return CalvoRia.BC.BaseLib.UTF8GetString(output.ToArray());
                }
            }
        }

        
        /// <summary>
        /// Encrypts byte[] stored in inputString and signs them private key stored into privateKey. 
        /// </summary>
        /// <param name="inputString">The input string to be encrypted with external named keys, the resulting output is base64 encoded</param>
        /// <param name="privateKeyFile">The key ring file containing the OpenPGP private key</param>
        /// <param name="password">The password to access the private key and to sign the input string</param>
        /// <param name="publicKeyFile">The key ring file containing the OpenPGP public key</param>
        /// <returns>The base64 encoded encrypted and signed output string</returns>
        public string SignAndEncryptString(string inputString, FileInfo privateKeyFile, string password, FileInfo publicKeyFile)
        {
            // The checks run before any stream is opened, so a null argument fails without reading
            // the input.
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }

            const bool integrityCheck = true;
            const bool asciiArmor = false;
            // The input string is encoded as UTF-8 before encryption.
            using (MemoryStream input = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream output = new MemoryStream(1024 * 1024))
                {
                    using (Stream privateKeyStream = privateKeyFile.OpenRead())
                    {
                        using (Stream publicKeyStream = publicKeyFile.OpenRead())
                        {
                            // The key files are closed by the using blocks once this call returns.
                            // Only the output buffer is read after that.
                            InternalSignAndEncryptStream(input, "text.txt", privateKeyStream, password, string.Empty, new[] { publicKeyStream }, output, DateTime.Now, integrityCheck, asciiArmor);
                        }
                    }

                    return CalvoRia.BC.BaseLib.UTF8GetString(output.ToArray());
                }
            }
        }

        /// <summary>
        /// Encrypts byte[] stored in inputString and signs them private key stored into privateKey. 
        /// </summary>
        /// <param name="inputString">The input string to be encrypted with external named keys, the resulting output is base64 encoded</param>
        /// <param name="privateKeyFile">The key ring file containing the OpenPGP private key</param>
        /// <param name="password">The password to access the private key and to sign the input string</param>
        /// <param name="publicKeyFile">The key ring file containing the OpenPGP public key</param>
        /// <returns>The base64 encoded encrypted and signed output string</returns>
        /// <remarks>
        /// This method is using 100% backward compatible algorithm with the versions of the library prior 2.0
        /// </remarks>
        public String SignAndEncryptStringV3(string inputString, FileInfo privateKeyFile, string password, FileInfo publicKeyFile)
        {
            const bool integrityCheck = true;
            const bool asciiArmor = false;
            using (MemoryStream input = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream output = new MemoryStream(1024 * 1024))
                {
                    using (Stream privateKeyStream = privateKeyFile.OpenRead())
                    {
                        using (Stream publicKeyStream = publicKeyFile.OpenRead())
                        {
                            // The V3 path uses InternalSignAndEncryptStreamV3, which takes no
                            // armor flag here.
                            InternalSignAndEncryptStreamV3(input, "text.txt", privateKeyStream, password, string.Empty, new[] { publicKeyStream }, output, DateTime.Now, integrityCheck);
                        }
                    }

                    return CalvoRia.BC.BaseLib.UTF8GetString(output.ToArray());
                }
            }
        }

        /// <summary>
        /// Encrypts byte[] stored in inputString and signs them private key stored into privateKey. 
        /// </summary>
        /// <param name="inputString">The input string to be encrypted with external named keys, the resulting output is base64 encoded</param>
        /// <param name="privateKeyStream">The key ring file containing the OpenPGP private key</param>
        /// <param name="password">The password to access the private key and to sign the input string</param>
        /// <param name="publicKeyStream">The key ring file containing the OpenPGP public key</param>
        /// <returns>The base64 encoded encrypted and signed output string</returns>
        public String SignAndEncryptString(string inputString, Stream privateKeyStream , string password, Stream publicKeyStream)
        {            
            const bool integrityCheck = true;
            const bool asciiArmor = false;
            using (MemoryStream input = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream output = new MemoryStream(1024 * 1024))
                {
                    // The caller owns both key streams. This method does not dispose them.
                    InternalSignAndEncryptStream(input, "text.txt", privateKeyStream, password, string.Empty, new[] { publicKeyStream }, output, DateTime.Now, integrityCheck, asciiArmor);
                    return CalvoRia.BC.BaseLib.UTF8GetString(output.ToArray());
                }
            }
        }

        /// <summary>
        /// Encrypts byte[] stored in inputString and signs them private key stored into privateKey. 
        /// </summary>
        /// <param name="inputString">The input string to be encrypted with external named keys, the resulting output is base64 encoded</param>
        /// <param name="privateKeyStream">The key ring file containing the OpenPGP private key</param>
        /// <param name="password">The password to access the private key and to sign the input string</param>
        /// <param name="publicKeyStream">The key ring file containing the OpenPGP public key</param>
        /// <returns>The base64 encoded encrypted and signed output string</returns>
        /// <remarks>
        /// This method is using 100% backward compatible algorithm with the versions of the library prior 2.0
        /// </remarks>
        public String SignAndEncryptStringV3(string inputString, Stream privateKeyStream, string password, Stream publicKeyStream)
        {            
            const bool integrityCheck = true;
            using (MemoryStream input = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream output = new MemoryStream(1024 * 1024))
                {
                    // The caller owns both key streams. They are not disposed here.
                    InternalSignAndEncryptStreamV3(input, "text.txt", privateKeyStream, password, string.Empty, new[] { publicKeyStream }, output, DateTime.Now, integrityCheck);
                    return CalvoRia.BC.BaseLib.UTF8GetString(output.ToArray());
                }
            }
        }

        /// <summary>
        /// Encrypts byte[] stored in inputString and signs them private key stored into privateKey. 
        /// </summary>
        /// <param name="inputString">The input string to be encrypted with keys from a key store, the output string is base64 encoded</param>
        /// <param name="keyStore">The key store object containing the private & public keys</param>
        /// <param name="privateSigningKeyUserId">The user id of the private key</param>
        /// <param name="privateSigningKeyPassword">The user password for the private key</param>
        /// <param name="publicEncryptionKeyUserId">The user id of the public which will be used for encryption</param>
        /// <returns>The base64 encoded signed & encrypted string</returns>
        public String SignAndEncryptString(string inputString, KeyStore keyStore, string privateSigningKeyUserId, string privateSigningKeyPassword, string publicEncryptionKeyUserId)
        {            
            const bool integrityCheck = true;
            const bool asciiArmor = false;
            using (MemoryStream input = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream output = new MemoryStream(1024 * 1024))
                {
                    // Builds a one-key private ring from the key store for this user id.
                    using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateSigningKeyUserId))
                    {
                        using (Stream publicKeyStream = createPublicRingStream(keyStore, publicEncryptionKeyUserId))
                        {
                            InternalSignAndEncryptStream(input, "text.txt", privateKeyStream, privateSigningKeyPassword, string.Empty, new[] { publicKeyStream }, output, DateTime.Now, integrityCheck, asciiArmor);
                        }
                    }

                    return CalvoRia.BC.BaseLib.UTF8GetString(output.ToArray());
                }
            }
        }

        /// <summary>
        /// Encrypts byte[] stored in inputString and signs them private key stored into privateKey. 
        /// </summary>
        /// <param name="inputString">The input string to be encrypted with keys from a key store, the output string is base64 encoded</param>
        /// <param name="keyStore">The key store object containing the private & public keys</param>
        /// <param name="privateSigningKeyUserId">The user id of the private key</param>
        /// <param name="privateSigningKeyPassword">The user password for the private key</param>
        /// <param name="publicEncryptionKeyUserIds">An array of user ids of the public which will be used for encryption. The encrypted file will be
        /// encrypted with all the keys provided and can be decrypted with any one of them.</param>
        /// <returns>The base64 encoded signed & encrypted string</returns>
        public String SignAndEncryptString(string inputString, KeyStore keyStore, string privateSigningKeyUserId, string privateSigningKeyPassword, string[] publicEncryptionKeyUserIds)
        {            
            const bool integrityCheck = true;
            const bool asciiArmor = false;

            // There is one ring stream per user id, in array order. Each becomes a recipient, and
            // any one of them can decrypt.
            var encryptionKeyStreams = BaseLib.CreateArrayList();
            foreach(string keyId in publicEncryptionKeyUserIds)
                encryptionKeyStreams.Add(createPublicRingStream(keyStore, keyId));
            // These streams are not wrapped in using blocks in this method.
            var publicKeyStreams = BaseLib.ToArray<Stream>(encryptionKeyStreams);

            using (MemoryStream input = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream output = new MemoryStream(1024 * 1024))
                {
                    using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateSigningKeyUserId))
                    {
                        InternalSignAndEncryptStream(input, "text.txt", privateKeyStream, privateSigningKeyPassword, string.Empty, publicKeyStreams, output, DateTime.Now, integrityCheck, asciiArmor);
                    }

                    return CalvoRia.BC.BaseLib.UTF8GetString(output.ToArray());
                }
            }
        }

        /// <summary>
        /// Encrypts byte[] stored in inputString and signs them private key stored into privateKey. 
        /// </summary>
        /// <param name="inputString">The input string to be encrypted with keys from a key store, the output string is base64 encoded</param>
        /// <param name="keyStore">The key store object containing the private & public keys</param>
        /// <param name="privateSigningKeyUserId">The user id of the private key</param>
        /// <param name="privateSigningKeyPassword">The user password for the private key</param>
        /// <param name="publicEncryptionKeyIds">An array of user ids of the public which will be used for encryption. The encrypted file will be
        /// encrypted with all the keys provided and can be decrypted with any one of them.</param>
        /// <returns>The base64 encoded signed & encrypted string</returns>
        public String SignAndEncryptString(string inputString, KeyStore keyStore, string privateSigningKeyUserId, string privateSigningKeyPassword, long[] publicEncryptionKeyIds)
        {            
            const bool integrityCheck = true;
            const bool asciiArmor = false;

            var encryptionKeyStreams = BaseLib.CreateArrayList();
            // There is one ring stream per key id, in array order. Each becomes a recipient.
            foreach (long keyId in publicEncryptionKeyIds)
                encryptionKeyStreams.Add(createPublicRingStream(keyStore, keyId));
            var publicKeyStreams = BaseLib.ToArray<Stream>(encryptionKeyStreams);

            using (MemoryStream input = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream output = new MemoryStream(1024 * 1024))
                {
                    using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateSigningKeyUserId))
                    {
                        InternalSignAndEncryptStream(input, "text.txt", privateKeyStream, privateSigningKeyPassword, string.Empty, publicKeyStreams, output, DateTime.Now, integrityCheck, asciiArmor);
                    }

                    return CalvoRia.BC.BaseLib.UTF8GetString(output.ToArray());
                }
            }
        }        

        /// <summary>
        /// Encrypts byte[] stored in inputString and signs them private key stored into privateKey. 
        /// </summary>
        /// <param name="inputString">The input string to be encrypted with external named keys, the resulting output is base64 encoded</param>
        /// <param name="keyStore">The key store object containing the private & public keys</param>
        /// <param name="privateSigningKeyId">The key id of the private key</param>
        /// <param name="privateSigningKeyPassword">The user password for the private key</param>
        /// <param name="publicEncryptionKeyId">The key id of the public which will be used for encryption</param>
        /// <returns>The base64 encoded signed & encrypted string</returns>
        public String SignAndEncryptString(string inputString, KeyStore keyStore, long privateSigningKeyId, string privateSigningKeyPassword, long publicEncryptionKeyId)
        {            
            const bool integrityCheck = true;
            const bool asciiArmor = false;
            using (MemoryStream input = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream output = new MemoryStream(1024 * 1024))
                {
                    // Private and public rings are both built from the key store for the given key
                    // ids.
                    using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateSigningKeyId))
                    {
                        using (Stream publicKeyStream = createPublicRingStream(keyStore, publicEncryptionKeyId))
                        {
                            InternalSignAndEncryptStream(input, "text.txt", privateKeyStream, privateSigningKeyPassword, string.Empty, new[] { publicKeyStream }, output, DateTime.Now, integrityCheck, asciiArmor);
                        }
                    }

                    return CalvoRia.BC.BaseLib.UTF8GetString(output);
                }
            }
        }
        
        /// <summary>
        /// Encrypts byte[] stored in inputString and signs them private key stored into privateKey. Resulting string is ASCII amoured.
        /// </summary>
        /// <param name="inputString">The input string to be encrypted with keys from a key store, the output string is base64 encoded</param>
        /// <param name="keyStore">The key store object containing the private & public keys</param>
        /// <param name="privateSigningKeyUserId">The user id of the private key</param>
        /// <param name="privateSigningKeyPassword">The user password for the private key</param>
        /// <param name="publicEncryptionKeyUserId">The user id of the public which will be used for encryption</param>
        /// <returns>The base64 encoded signed & encrypted string</returns>
        /// <remarks>
        /// This method is using 100% backward compatible algorithm with the versions of the library prior 2.0
        /// </remarks>
        public String SignAndEncryptStringV3(string inputString, KeyStore keyStore, string privateSigningKeyUserId, string privateSigningKeyPassword, string publicEncryptionKeyUserId)
        {            
            const bool integrityCheck = true;
            using (MemoryStream input = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream output = new MemoryStream(1024 * 1024))
                {
                    // V3 takes a single public key stream rather than an array.
                    using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateSigningKeyUserId))
                    {
                        using (Stream publicKeyStream = createPublicRingStream(keyStore, publicEncryptionKeyUserId))
                        {
                            InternalSignAndEncryptStreamV3(input, "text.txt", privateKeyStream, privateSigningKeyPassword, string.Empty, publicKeyStream, output, DateTime.Now, integrityCheck);
                        }
                    }

                    return CalvoRia.BC.BaseLib.UTF8GetString(output);
                }
            }
        }

        /// <summary>
        /// Encrypts byte[] stored in inputString and signs them private key stored into privateKey. Resulting string is ASCII amoured.
        /// </summary>
        /// <param name="inputString">The input string to be encrypted with external named keys, the resulting output is base64 encoded</param>
        /// <param name="keyStore">The key store object containing the private & public keys</param>
        /// <param name="privateSigningKeyId">The key id of the private key</param>
        /// <param name="privateSigningKeyPassword">The user password for the private key</param>
        /// <param name="publicEncryptionKeyId">The key id of the public which will be used for encryption</param>
        /// <returns>The base64 encoded signed & encrypted string</returns>
        /// <remarks>
        /// This method is using 100% backward compatible algorithm with the versions of the library prior 2.0
        /// </remarks>
        public String SignAndEncryptStringV3(string inputString, KeyStore keyStore, long privateSigningKeyId, string privateSigningKeyPassword, long publicEncryptionKeyId)
        {            
            const bool integrityCheck = true;
            using (MemoryStream input = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(inputString)))
            {
                using (MemoryStream output = new MemoryStream(1024 * 1024))
                {
                    // V3 takes a single public key stream rather than an array.
                    using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateSigningKeyId))
                    {
                        using (Stream publicKeyStream = createPublicRingStream(keyStore, publicEncryptionKeyId))
                        {
                            InternalSignAndEncryptStreamV3(input, "text.txt", privateKeyStream, privateSigningKeyPassword, string.Empty, publicKeyStream, output, DateTime.Now, integrityCheck);
                        }
                    }

                    return CalvoRia.BC.BaseLib.UTF8GetString(output);
                }
            }
        }
        
        /// <summary>
        /// Method signing and encrypting a list of files, with the option to mix multiple files into a single tar on the fly.
        /// </summary>
        /// <param name="inputFileNames">The files to be encrypted/signed</param>
        /// <param name="privateKeyFileName">Key ring file containing the OpenPGP private key</param>
        /// <param name="password">The password to access the OpenPGP key in the private key file</param>
        /// <param name="publicKeyFileNames">Key ring files containing the OpenPGP public keys</param>
        /// <param name="outputFileName">The output file name</param>
        /// <param name="asciiArmor">If the output file should be ASCII or BINARY armored</param>
        /// <param name="withIntegrityCheck">Flag to indicate if the library should use MDC in the encryption process</param>
        public void SignAndEncryptFiles(string[] inputFileNames, string privateKeyFileName, string password, string[] publicKeyFileNames, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            FileInfo privateKeyFileInfo = new FileInfo(privateKeyFileName);

            // There is one stream per public key file, in the same order. Every key becomes a
            // recipient, and any one of them can decrypt.
            Stream[] publicKeyStreams = new Stream[publicKeyFileNames.Length];
            for (int i = 0; i < publicKeyFileNames.Length; i++)
            {
                // Files are opened in order. They are closed only in the finally block below.
                publicKeyStreams[i] = File.OpenRead(publicKeyFileNames[i]);
            }

            FileInfo outputFileInfo = new FileInfo(outputFileName);

            bool isTarBundle = false;
            // The first name is used as is when only one file is given. An empty array throws
            // here, before any output or temp file exists.
            FileInfo dataFile = new FileInfo(inputFileNames[0]);
            FileInfo tempFileContainer = null;

            // With two or more inputs, all files are packed into one tar and that tar is encrypted
            // as a single literal entry.
            if (inputFileNames.Length > 1)
            {
                isTarBundle = true;
                // we need to mix all files into a single one
                var tempFilePath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFileInfo.Name) + ".tar");
                tempFileContainer = new FileInfo(tempFilePath);
                var tarOut = new CalvoRia.Tar.TarWriter(tempFileContainer.Create());
                foreach (var fileName in inputFileNames)
                {
                    tarOut.writeFileEntry(new CalvoRia.Tar.TarEntry(new FileInfo(fileName)));
                }
                // The tar must be closed before dataFile.OpenRead below, or the encrypted content
                // could miss its final bytes.
                tarOut.close();
                dataFile = tempFileContainer;
            } 
            
            bool exceptionThrown = false;
            bool outputCreated = false;
            // ContentType is instance state. The old value is saved here and restored in finally,
            // so the Binary override below does not leak into later calls on this object.
            ContentDataType oldContentType = ContentType;
            try
            {
                if (isTarBundle)
                {
                    // The tar archive is binary data, so it must not go through text-mode
                    // conversion that could change line endings and break the archive.
                    ContentType = ContentDataType.Binary;
                }
                // Reads either the single input file or the temp tar.
                using (Stream clearIn = dataFile.OpenRead())
                {
                    using (Stream secretKeyIn = privateKeyFileInfo.OpenRead())
                    {
                        using (Stream output = File.Create(outputFileName))
                        {                            
                                outputCreated = true;
                                // When files were mixed, dataFile.Name is the tar file name, so
                                // that name becomes the internal file name recorded in the
                                // message.
                                InternalSignAndEncryptStream(clearIn, dataFile.Name, secretKeyIn, password, string.Empty, publicKeyStreams, output, DateTime.UtcNow, asciiArmor, withIntegrityCheck, isTarBundle); 
                        }
                    }
                }
            }
            catch (Exception e)
            {
                exceptionThrown = outputCreated;
                throw e;
            }
            finally
            {
                // Restored on both success and failure.
                ContentType = oldContentType;
                // The temp tar is deleted whether or not encryption succeeded. It is null when
                // only one input file was given.
                if (tempFileContainer != null)
                {
                    // cleanup the temp file
                    tempFileContainer.Delete();
                }

                if (exceptionThrown)
                {
                    // Deleted only on failure, after the output stream has been disposed by its
                    // using block.
                    File.Delete(outputFileInfo.FullName);
                }

                // The public key streams are opened outside any using block, so they are closed
                // here on every path.
                foreach (Stream publicKeyIn in publicKeyStreams)
                {
                    BaseLib.CloseAsciiStream(publicKeyIn);
                }
            }
        }

        /// <summary>
        /// Method signing and encrypting a list of files using keys from a Key Store, with the option to mix multiple files into a single tar on the fly.
        /// </summary>
        /// <param name="inputFileNames">The files to be encrypted/signed</param>
        /// <param name="keyStore">The key store containing the public key to encrypt the result and the private key to sign it</param>
        /// <param name="signingPrivateKeyUserId">The private key User Id from the key store to sign the files with</param>
        /// <param name="signingPrivateKeyPassword">The password for the private key</param>
        /// <param name="encryptionPublicKeysUserIds">The public keys User Ids from the key store to encrypt the files with. Any one
        /// of these keys is enough to decrypt and verify the source.</param>
        /// <param name="outputFileName">The output file name</param>
        /// <param name="asciiArmor">If the output file should be ASCII or BINARY armored</param>
        /// <param name="withIntegrityCheck">Flag to indicate if the library should use MDC in the encryption process</param>
        public void SignAndEncryptFiles(string[] inputFileNames, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword, string[] encryptionPublicKeysUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // This stream is disposed by the using block below, not here.
            Stream privateKeyStream = createPrivateRingStream(keyStore, signingPrivateKeyUserId);

            Stream[] publicKeyStreams = new Stream[encryptionPublicKeysUserIds.Length];
            for (int i = 0; i < encryptionPublicKeysUserIds.Length; i++)
            {
                publicKeyStreams[i] = createPublicRingStream(keyStore, encryptionPublicKeysUserIds[i]);
            }

            FileInfo outputFileInfo = new FileInfo(outputFileName);

            bool isTarBundle = false;
            // The same single-file and tar rules apply as in the file-based overload: an empty
            // array throws here, and two or more files are packed into a temp tar.
            FileInfo dataFile = new FileInfo(inputFileNames[0]);
            FileInfo tempFileContainer = null;

            // If more then one file should be encrypt - we need to mix all files into a single one
            if (inputFileNames.Length > 1)
            {
                isTarBundle = true;
                
                // create a temp file where our tar should be created
                var tempFilePath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFileInfo.Name) + ".tar");
                // The tar is built before the try block, so its temp file already exists when
                // encryption starts.
                tempFileContainer = new FileInfo(tempFilePath);

                // write all the files into tar
                var tarOut = new CalvoRia.Tar.TarWriter(tempFileContainer.Create());
                foreach (var fileName in inputFileNames)
                {
                    tarOut.writeFileEntry(new CalvoRia.Tar.TarEntry(new FileInfo(fileName)));
                }
                tarOut.close();

                dataFile = tempFileContainer;
            }

            bool exceptionThrown = false;
            bool outputCreated = false;
            ContentDataType oldContentType = ContentType;
            try
            {
                if (isTarBundle)
                {
                    // The tar is binary, so text conversion is switched off while it is encrypted.
                    // The previous value is restored in finally.
                    ContentType = ContentDataType.Binary;
                }
                
                using (Stream clearIn = dataFile.OpenRead())
                {
                    // The using block only ensures privateKeyStream is disposed. The call below
                    // reads privateKeyStream directly, which is the same object as secretKeyIn.
                    using (Stream secretKeyIn = privateKeyStream)
                    {
                        using (Stream output = File.Create(outputFileName))
                        {
                            outputCreated = true;
                            InternalSignAndEncryptStream(clearIn, dataFile.Name, privateKeyStream, signingPrivateKeyPassword,
                                                         string.Empty, publicKeyStreams, output, DateTime.UtcNow, asciiArmor,
                                                         withIntegrityCheck, isTarBundle);
                        } 
                    }
                }
            }
            catch (Exception e)
            {
                exceptionThrown = outputCreated;
                throw e;
            }
            finally
            {
                // Restored on both success and failure, so later calls on this instance see the
                // caller's setting.
                ContentType = oldContentType;
                if (tempFileContainer != null)
                {
                    // cleanup the temp file
                    tempFileContainer.Delete();
                }

                if (exceptionThrown)
                {
                    // Partial output is removed only on failure. The temp tar above is removed in
                    // both cases.
                    File.Delete(outputFileInfo.FullName);
                }                
            }
        }

        /// <summary>
        /// Method signing and encrypting a list of files using keys from a Key Store, with the option to mix multiple files into a single tar on the fly.
        /// </summary>
        /// <param name="inputFileNames">The files to be encrypted/signed</param>
        /// <param name="keyStore">The key store containing the public key to encrypt the result and the private key to sign it</param>
        /// <param name="signingPrivateKeyId">The private key id from the key store to sign the files with</param>
        /// <param name="signingPrivateKeyPassword">The password for the private key</param>
        /// <param name="encryptionPublicKeysIds">The public keys ids from the key store to encrypt the files with. Any one
        /// of these keys is enough to decrypt and verify the source.</param>
        /// <param name="outputFileName">The output file name</param>
        /// <param name="asciiArmor">If the output file should be ASCII or BINARY armored</param>
        /// <param name="withIntegrityCheck">Flag to indicate if the library should use MDC in the encryption process</param>
        public void SignAndEncryptFiles(string[] inputFileNames, KeyStore keyStore, long signingPrivateKeyId, string signingPrivateKeyPassword, long[] encryptionPublicKeysIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // This stream is disposed by the using block below.
            Stream privateKeyStream = createPrivateRingStream(keyStore, signingPrivateKeyId);

            Stream[] publicKeyStreams = new Stream[encryptionPublicKeysIds.Length];
            for (int i = 0; i < encryptionPublicKeysIds.Length; i++)
            {
                publicKeyStreams[i] = createPublicRingStream(keyStore, encryptionPublicKeysIds[i]);
            }

            FileInfo outputFileInfo = new FileInfo(outputFileName);

            bool isTarBundle = false;
            // An empty inputFileNames throws here, before any file is created.
            FileInfo dataFile = new FileInfo(inputFileNames[0]);
            FileInfo tempFileContainer = null;

            // If more then one file should be encrypt - we need to mix all files into a single one
            if (inputFileNames.Length > 1)
            {
                isTarBundle = true;
                
                // create a temp file where our tar should be created
                var tempFilePath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFileInfo.Name) + ".tar");
                // The tar is built before the try block, so its temp file already exists when
                // encryption starts.
                tempFileContainer = new FileInfo(tempFilePath);

                // write all the files into tar
                var tarOut = new CalvoRia.Tar.TarWriter(tempFileContainer.Create());
                foreach (var fileName in inputFileNames)
                {
                    tarOut.writeFileEntry(new CalvoRia.Tar.TarEntry(new FileInfo(fileName)));
                }
                tarOut.close();

                dataFile = tempFileContainer;
            }

            bool exceptionThrown = false;
            bool outputCreated = false;
            ContentDataType oldContentType = ContentType;
            try
            {
                if (isTarBundle)
                {
                    // The tar is binary, so it must be encrypted as binary content to keep the
                    // archive intact.
                    ContentType = ContentDataType.Binary;
                }
                
                using (Stream clearIn = dataFile.OpenRead())
                {
                    using (Stream secretKeyIn = privateKeyStream)
                    {
                        using (Stream output = File.Create(outputFileName))
                        {
                            outputCreated = true;
                            InternalSignAndEncryptStream(clearIn, dataFile.Name, privateKeyStream, signingPrivateKeyPassword,
                                                         string.Empty, publicKeyStreams, output, DateTime.UtcNow, asciiArmor,
                                                         withIntegrityCheck, isTarBundle);
                        } 
                    }
                }
            }
            catch (Exception e)
            {
                exceptionThrown = outputCreated;
                throw e;
            }
            finally
            {
                // Restores the caller's content type whatever the outcome.
                ContentType = oldContentType;
                if (tempFileContainer != null)
                {
                    // cleanup the temp file
                    tempFileContainer.Delete();
                }

                if (exceptionThrown)
                {
                    // Partial output is removed only on failure.
                    File.Delete(outputFileInfo.FullName);
                }                
            }
        }

        /// <summary>
        /// Encrypts the input file with an external public key and signs
        /// it with the private key in ASCII armored format (from version 2.0)
        /// </summary>
        /// <param name="inputFileName">The file to encrypt and sign</param>
        /// <param name="privateKeyFileName">The key ring file containing the OpenPGP private key</param>
        /// <param name="password">The password to access the private key and to sign the input file</param>
        /// <param name="publicKeyFileName">The key ring file containing the OpenPGP public key</param>
        /// <param name="outputFileName">The encrypted and signed output file</param>
        /// <param name="asciiArmor">Flag to indicate if the output file should be ASCII armored format</param>
        /// <param name="withIntegrityCheck">Flag to indicate if MDC is going to be used</param>
        /// <remarks>When asciiArmor is true, this can lead to difficulties with PGP versions
        /// prior to PGP 8. These versions need another line that contains the file name.</remarks>
        public void SignAndEncryptFile(string inputFileName, string privateKeyFileName, string password, string publicKeyFileName, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            bool outputCreated = false;
            try
            {                
                // Only used for its Name, without the directory, as the internal file name.
                FileInfo inputFile = new FileInfo(inputFileName);                
                using (Stream privateKey = File.OpenRead(privateKeyFileName))
                {
                    using (Stream publicKey = File.OpenRead(publicKeyFileName))
                    {
                        using (Stream encryptedOut = File.Create(outputFileName))
                        {
                            outputCreated = true;
                            SignAndEncryptFile(inputFileName, inputFile.Name, privateKey, password, publicKey, encryptedOut, asciiArmor, withIntegrityCheck);
                        }
                    }
                }
            }
            catch (Exception e)
            {
				// The output is deleted on any failure after it was created. A failure to open the
				// key files leaves any existing file of that name in place.
				if (outputCreated)
				{
					File.Delete(outputFileName);
				}
                throw e;
            }
        }

        /// <summary>
        ///    Encrypts the input file with an external public key file and signs
        ///    it with the private key file in ASCII armored format. This method
        ///    is 100% backward compatible with the versions of the library prior 2.0
        /// </summary>
        /// <param name="inputFileName">The file to encrypt and sign</param>
        /// <param name="privateKeyFileName">The key ring file containing the OpenPGP private key</param>
        /// <param name="password">The password to access the private key and to sign the input file</param>
        /// <param name="publicKeyFileName">The key ring file containing the OpenPGP public key</param>
        /// <param name="outputFileName">The encrypted and signed output file</param>
        /// <param name="asciiArmor">Flag to indicate if the output file should be ASCII armored format</param>
        /// <remarks>When asciiArmor is true, this can lead to difficulties with PGP versions
        /// prior to PGP 8. These versions need another line that contains the file name.</remarks>
        public void SignAndEncryptFileV3(string inputFileName, string privateKeyFileName, string password, string publicKeyFileName, string outputFileName, bool asciiArmor)
        {
            // These FileInfo objects only hold paths. Nothing is opened until the try block.
            FileInfo privateKeyFileInfo = new FileInfo(privateKeyFileName);
            FileInfo publicKeyFileInfo = new FileInfo(publicKeyFileName);
            FileInfo outputFileInfo = new FileInfo(outputFileName);
            bool exceptionThrown = false;
            bool outputCreated = false;
            try
            {
                using (Stream privateKeyIn = privateKeyFileInfo.OpenRead())
                {
                    using (Stream publicKeyIn = publicKeyFileInfo.OpenRead())
                    {
                        using (Stream encryptedOut = outputFileInfo.Create())
                        {
                            outputCreated = true;
                            // The full input path is passed both as the file to read and as the
                            // internal file name, unlike the FileInfo overload, which passes only
                            // inputFile.Name.
                            SignAndEncryptFileV3(inputFileName, inputFileName, privateKeyIn, password, publicKeyIn, encryptedOut, asciiArmor);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                exceptionThrown = outputCreated;
                throw e;
            }
            finally
            {
                if (exceptionThrown)
                {
                    // The output is deleted only on failure, after the using blocks have closed
                    // it.
                    File.Delete(outputFileInfo.FullName);
                }
            }
        }
    }
}

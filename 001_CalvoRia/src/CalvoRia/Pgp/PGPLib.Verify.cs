/*
 * Verifies signed OpenPGP data supplied as strings, files or streams, and encrypts files,
 * directories, strings and streams for one or more public keys. The string and file verifiers wrap
 * their input in streams and pass it to the two VerifyStream overloads. Those overloads remove
 * armor and send cleartext-signed input to ClearSignedHelper; otherwise they dispatch on the first
 * OpenPGP object to the parse helpers, reporting a SignatureException as false. The encryption
 * paths start from the configured Compression and Cypher, switch to the recipient's preferences
 * when exactly one key is given, and nest literal data inside optional compression inside
 * encrypted data, optionally behind armor and a marker packet. A directory is first packed into a
 * temporary tar, which is deleted afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;

using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp.Helpers;

using CalvoRia.Pgp.Streams;
using CalvoRia.Tar;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.IO;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Security;

namespace CalvoRia.Pgp
{
    public partial class PGPLib
    {
        /// <summary>
        /// Verifies a string with a signature and returns if the signature is correct.
        ///
        /// </summary>
        /// <param name="signedString">
        /// The signed string.
        /// </param>
        /// <param name="publicKeyFile">
        /// Public Key file to be used.
        /// </param>
        /// <param name="plainText">
        /// The plain text out parameter.
        /// </param>
        /// <returns>
        /// True if the string contains a valid signature with the given publickey.         
        /// </returns>
        public bool VerifyString(String signedString, FileInfo publicKeyFile, out String plainText)
        {
            // Checked before any stream is opened, so a missing key file is reported as an
            // argument error rather than failing inside OpenRead.
            if (publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }

            // The signed text is turned into bytes with the ASCII helper. The output buffer starts
            // with 1 MiB (1024 * 1024) of capacity and grows as needed; the three streams are
            // disposed in reverse order when the block ends.
            using(Stream inputStream = new MemoryStream(BaseLib.AsciiGetBytes(signedString)))
            using(MemoryStream outputStream = new MemoryStream(1024 * 1024))
            using (Stream keyIn = publicKeyFile.OpenRead())
            {
                // VerifyStream writes the recovered content into outputStream while it checks the
                // signature, so the result is captured before that content is read back.
                bool retVal = VerifyStream(inputStream, keyIn, outputStream);
                // plainText is filled from whatever was written, even when the check returned
                // false.
                plainText = BaseLib.UTF8GetString(outputStream);
                return retVal;
            }
        }
        
        /// <summary>
        /// Verifies a string with a signature and returns if the signature is correct.
        /// </summary>
        /// <param name="signedString">
        /// The signed string.
        /// </param>
        /// <param name="publicKey">
        /// Public Key to be used in armor format.
        /// </param>
        /// <param name="plainText">
        /// The plain text out parameter.
        /// </param>
        /// <returns>
        /// True if the string contains a valid signature with the pucblic key.         
        /// </returns>
        public bool VerifyString(String signedString, String publicKey, out String plainText)
        {
            // The publicKey argument is treated as a path when a file with that name exists, and
            // otherwise as armored key text. For example, an existing "pub.asc" goes to the
            // FileInfo overload, while "-----BEGIN PGP PUBLIC KEY BLOCK-----..." is read from
            // memory.
            if (File.Exists(publicKey))
            {
                return VerifyString(signedString, new FileInfo(publicKey), out plainText);
            }

            // Same flow as the FileInfo overload, except that the key is read from the ASCII bytes
            // of the string itself.
            using (Stream inputStream = new MemoryStream(BaseLib.AsciiGetBytes(signedString)))
            using (MemoryStream outputStream = new MemoryStream(1024 * 1024))
            using (Stream keyIn = new MemoryStream(BaseLib.AsciiGetBytes(publicKey)))
            {
                bool retVal = VerifyStream(inputStream, keyIn, outputStream);
                plainText = BaseLib.UTF8GetString(outputStream);
                return retVal;
            }
        }

        /// <summary>
        /// VerifyStream a string with a signature and returns if the signature is correct.
        /// </summary>
        /// <param name="signedString">string to be verified</param>
        /// <param name="keyStore">KeyStore</param>
        /// <param name="plainText">string message</param>
        /// <returns>returns true if the message has valid signature</returns>
        public bool VerifyString(String signedString, KeyStore keyStore, out String plainText)
        {
            // This overload encodes the signed text as UTF-8, whereas the other string overloads
            // use the ASCII helper. Its streams are not wrapped in using blocks.
            Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(signedString));
            MemoryStream outputStream = new MemoryStream(1024 * 1024);
            bool retVal = VerifyStream(inputStream, keyStore, outputStream);
            // ToArray copies the whole buffer whatever the stream position is, so the content is
            // read even though the position sits at the end after writing.
            byte[] bytes = outputStream.ToArray();
            plainText = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
            return retVal;
        }

        /// <summary> 
        /// Verifies a string with a signature and returns if the signature is correct. Does not produce any output to a stream and does not read any embedded file names. 
        /// </summary> 
        /// <param name="signedString">the signed string</param> 
        /// <param name="publicKeyStream">public key</param> 
        /// <returns> true if the string has valid signature</returns> 
        public bool VerifyString(String signedString, Stream publicKeyStream)
        {
            Stream inputStream = new MemoryStream(BaseLib.AsciiGetBytes(signedString));
            // A null output stream is passed down, so the check runs without the recovered content
            // being written anywhere.
            const Stream outputStream = null;
            return VerifyStream(inputStream, publicKeyStream, outputStream);
        }

        public bool VerifyStream(Stream dataFileStream, Stream publicKeyStream)
        {
            // The recovered content goes into a throwaway MemoryStream, so only the boolean result
            // reaches the caller.
            return VerifyStream(dataFileStream, publicKeyStream, new MemoryStream());
        }

        public bool VerifyStream(Stream dataFileStream, Stream publicKeyStream, Stream outputFileStream)
        {
            // GetDecoderStream detects armor; for armored input it returns an ArmoredInputStream,
            // which the type test below relies on.
            dataFileStream = PgpUtilities.GetDecoderStream(dataFileStream);

            if (dataFileStream is ArmoredInputStream)
            {
                var aIn = (ArmoredInputStream)(dataFileStream);

                // Cleartext-signed messages are not packet streams, so the packet factory cannot
                // parse them. They go to ClearSignedHelper with the key stream and no key store.
                if (aIn.IsClearText())
                {
                    var clearSignedHelper = new ClearSignedHelper();
                    try
                    {
                        return clearSignedHelper.verify(aIn, null, publicKeyStream, outputFileStream );
                    }
                    catch (SignatureException e)
                    {
                        // A SignatureException from the helper becomes false instead of
                        // propagating; any other exception still reaches the caller.
                        return false;
                    }
                }
            }

            // The factory reads the remaining input one OpenPGP object at a time; only the first
            // object, or the one after a marker, decides the path.
            var pgpObjectFactory = new PgpObjectFactory(dataFileStream);
                             
            Object message = null;
            try
            {
                // An IOException on the very first object means the input cannot be parsed as
                // OpenPGP, and it is rewrapped as NonPGPDataException with the original as inner
                // exception.
                message = pgpObjectFactory.NextPgpObject();
            }
            catch (IOException e)
            {
                throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
            }

            // A single leading marker packet, such as the one the encrypt methods here write for
            // directories, is skipped so that the real content object is examined.
            if (message is PgpMarker)
            {
                message = pgpObjectFactory.NextPgpObject();
            }

            // retVal stays false unless a branch sets it, which decides the result for the
            // literal-data branch.
            bool retVal = false;
            if (message is PgpCompressedData)
            {
                try
                {
                    // Compressed input is unpacked by ParseCompressedData, which reports the
                    // verification outcome through the out parameter retVal.
                    ParseCompressedData((PgpCompressedData) message, true, out retVal, null, publicKeyStream, outputFileStream);
                }
                catch (SignatureException e)
                {
                    return false;
                }
            }
            else if (message is PgpOnePassSignatureList)
            {
                // One-pass signatures precede the data. retVal is set to true before parsing, so
                // the result is true unless ParseSignedData throws a SignatureException, which the
                // catch turns into false.
                PgpOnePassSignatureList p1 = (PgpOnePassSignatureList) message;
                {
                    try
                    {
                        retVal = true;
						ParseSignedData(p1, pgpObjectFactory, null, publicKeyStream, outputFileStream);
                    }
                    catch (SignatureException e)
                    {
                        return false;
                    }
                }    
            }
            else if (message is PgpSignatureList)
            {
                // A signature list that arrives first carries signatures ahead of the literal
                // data. It follows the same pattern: true unless ParseSignedDataVersion3 throws a
                // SignatureException.
                var pgpSignatures = (PgpSignatureList)message;
                {
                    try
                    {
                        retVal = true;
                        ParseSignedDataVersion3(pgpSignatures, pgpObjectFactory, null, publicKeyStream, outputFileStream);
                    }
                    catch (SignatureException e)
                    {
                        return false;
                    }
                }    
            }
            else if (message is PgpLiteralData)
            {
                // Unsigned literal data is copied to the output, but retVal is never set, so this
                // path returns false.
                var ld = ((PgpLiteralData)(message));
                ParseLiteralData(ld, outputFileStream); 
            }
            else if (message is PgpEncryptedDataList)
            {
                // Encrypted input is refused with FileIsEncryptedException, whose message directs
                // callers to the decrypt methods.
                throw new FileIsEncryptedException("The supplied data is not only signed but also encrypted. Please use the DecryptAndVerify or Decrypt methods in order to extract the encrypted contents.");
            }
            else
            {
                // Any other object, including null when the input has no further objects, raises
                // NonPGPDataException quoting the object's string form.
                throw new NonPGPDataException("Unknown message format: " + message);
            }

            // The result is simply retVal, so this block and the final return together return it
            // unchanged.
            if (!retVal)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks the signature of the <code>inputStream</code>. This method doesn't remove the signature but
        /// only the cleartext will be written into the <code>outputFileStream</code>.
        /// </summary>
        /// <param name="dataFileStream">The input stream (signed or pure cleartext).</param>
        /// <param name="keyStore">Keystore which contains the necessary signing public keys.</param>
        /// <param name="outputFileStream">The output stream (cleartext).</param>
        /// <returns>true, if the signature of <code>inputFileName</code> is correct, false otherwise.</returns>
        public bool VerifyStream(Stream dataFileStream, KeyStore keyStore, Stream outputFileStream)
        {
            // Mirrors the key-stream overload, but public keys come from the key store and a null
            // key stream is passed down.
            dataFileStream = PgpUtilities.GetDecoderStream(dataFileStream);

            if (dataFileStream is ArmoredInputStream)
            {
                var aIn = (ArmoredInputStream)(dataFileStream);

                if (aIn.IsClearText())
                {
                    var clearSignedHelper = new ClearSignedHelper();
                    try
                    {
                        // The key store is passed to ClearSignedHelper in place of a key stream.
                        return clearSignedHelper.verify(aIn, keyStore, null, outputFileStream);
                    }
                    catch (SignatureException e)
                    {
                        return false;
                    }
                }
            }

            var pgpObjectFactory = new PgpObjectFactory(dataFileStream);
                             
            object message = null;
            try
            {
                message = pgpObjectFactory.NextPgpObject();
            }
            catch (IOException e)
            {
                // Same rewrap as in the key-stream overload: an unreadable first object means the
                // data is not OpenPGP.
                throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
            }

            if (message is PgpMarker)
            {
                message = pgpObjectFactory.NextPgpObject();
            }

            bool retVal = false;
            if (message is PgpCompressedData)
            {
                try
                {
                    // Compressed input reports its outcome through retVal, as in the key-stream
                    // overload, using the key store for key lookup.
                    ParseCompressedData((PgpCompressedData) message, true, out retVal, keyStore, null, outputFileStream);
                }
                catch (SignatureException e)
                {
                    return false;
                }
            }
            else if (message is PgpOnePassSignatureList)
            {
                PgpOnePassSignatureList p1 = (PgpOnePassSignatureList) message;
                {
                    try
                    {
                        retVal = true;
						// retVal is preset to true, so only a SignatureException from
						// ParseSignedData produces false.
						ParseSignedData(p1, pgpObjectFactory, keyStore, null, outputFileStream);
                    }
                    catch (SignatureException e)
                    {
                        return false;
                    }
                }    
            }
            else if (message is PgpSignatureList)
            {
                {
                    try
                    {
                        retVal = true;
                        // Signatures that arrive before the data use the same preset-true pattern
                        // with the key store.
                        ParseSignedDataVersion3((PgpSignatureList)message, pgpObjectFactory, keyStore, null, outputFileStream);
                    }
                    catch (SignatureException e)
                    {
                        return false;
                    }
                }    
            }
            else if (message is PgpLiteralData)
            {
                var ld = ((PgpLiteralData)(message));
                // Unsigned literal data is written out, and retVal stays false.
                ParseLiteralData(ld, outputFileStream);
            }
            else if (message is PgpEncryptedDataList)
            {
                throw new FileIsEncryptedException("The supplied data is not only signed but also encrypted. Please use the DecryptAndVerify or Decrypt methods in order to extract the encrypted contents.");
            }
            else
            {
                // Unlike the key-stream overload, an unknown format here raises PGPException
                // rather than NonPGPDataException.
                throw new PGPException("Unknown message format: " + message);
            }

            return retVal;
        }

		public bool VerifyFile(string dataFileName, string publicKeyFileName)
		{
			// The key file is opened before the data file; both are closed when the block ends,
			// and the recovered content is discarded by the two-argument VerifyStream.
			using(var @in = File.OpenRead(publicKeyFileName) )
			using(var inputStream = File.OpenRead(dataFileName) )
			{
				var retVal = VerifyStream ( inputStream, @in );
				return retVal;
			}
		}

		/// <param name="outputFileName">output file where the file after being validated is written to</param>
		public bool VerifyFile(string dataFileName, string publicKeyFileName, string outputFileName)
		{
		    try
		    {
                // File.Create creates the output file, or truncates an existing one, before
                // verification starts, so partial content can exist if parsing fails.
                using (var @in = File.OpenRead(publicKeyFileName))
                using (var inputStream = File.OpenRead(dataFileName))
                using (var outputStream = File.Create(outputFileName))
                {
                    var retVal = VerifyStream ( inputStream, @in, outputStream );
                    return retVal;
                }
		    }
		    catch (Exception e)
		    {
		        // On any exception the partly written output file is deleted and the exception is
		        // thrown again; a false result does not delete the file.
		        File.Delete(outputFileName);
                throw e;
		    }
		}

        public bool VerifyFile(string dataFileName, KeyStore keyStore, string outputFileName)
        {
            try
            {
                // Same delete-on-failure pattern as the key-file overload, with keys taken from
                // the key store.
                using (var inputStream = File.OpenRead(dataFileName))
                using (var outputStream = File.Create(outputFileName))
                {
                    var retVal = VerifyStream(inputStream, keyStore, outputStream);
                    return retVal;
                }
            }
            catch (Exception e)
            {
                // Removes the output file so a failed call leaves no partial output behind.
                File.Delete(outputFileName);
                throw e;
            }
        }	
		
        /// <summary>
        /// Wraps the six-argument overload. When the input is a directory, it first becomes a
        /// temporary tar, and writePgpMarker doubles as the flag that marks the encrypted data as a
        /// directory.
        /// </summary>
        private void InternalEncryptFile(FileInfo file, PgpPublicKey[] publicKeys, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck)
		{
			/* indicates if the supplied object was a dir and we created a tar */
			bool writePgpMarker = false;
		    FileInfo fileToEncrypt = file;			
            // Tests the Directory bit of the attributes, so this branch is taken only for
            // directories.
            if ((file.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
			{
				writePgpMarker = true;
				
				// if we encrypt a directory we create tar first and then encrypt it			
				String temp = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");
				// The tar name is the output file's name without its extension, plus ".tar", in
				// the system temp folder. For example, "backup.pgp" gives "backup.tar" there.
				fileToEncrypt = new FileInfo(temp);
				
				// create a tar of the contents of the directory
				var tarWriter = new TarWriter ( fileToEncrypt.Create() );
				try
				{
					// A single entry is written for the directory passed in.
					tarWriter.writeFileEntry ( new TarEntry(file) );
				}
				finally
				{
					// The writer is closed in finally so the tar is complete and its handle
					// released before encryption reads it.
					tarWriter.close();
				}

				// mark that the file we just encrypted was directory by adding the pgp marker packet
			}
            
            try
            {
                // writePgpMarker is true only for directories, so a marker packet then comes
                // before the encrypted data.
                InternalEncryptFile ( fileToEncrypt, publicKeys, outputFile, asciiArmor, 
                                      withIntegrityCheck, writePgpMarker );
            }
            finally
            {
                if (writePgpMarker)
                {
                    // The temporary tar is removed whether encryption succeeds or fails, but only
                    // when it was created here.
                    fileToEncrypt.Delete();
                }
            }
		}

		private void InternalEncryptFile(FileInfo dataFile, FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck, bool writePgpMarker)
		{
            // Each key file contributes one encryption key, in file order.
            PgpPublicKey[] publicKeys = ReadPublicKeysFromFiles(publicKeyFiles);            

            InternalEncryptFile ( dataFile, publicKeys, outputFile, asciiArmor, 
                                  withIntegrityCheck, writePgpMarker );
		}

        /// <summary>
        /// this is a method which does the actual encryption.
        /// It compresses and erncypts the file
        /// </summary>
        /// <param name="dataFile"></param>
        /// <param name="publicKeys"></param>
        /// <param name="outputFile"></param>
        /// <param name="asciiArmor"></param>
        /// <param name="withIntegrityCheck">should the integrity check be performed</param>
        /// <param name="writePgpMarker"></param>
        private void InternalEncryptFile(FileInfo dataFile, PgpPublicKey[] publicKeys, FileInfo outputFile, bool asciiArmor, bool withIntegrityCheck, bool writePgpMarker)
		{
            Stream encryptedOut = null;
            // The output file is created up front. When armor is on, the raw file stream is kept
            // in encryptedOut so that both layers can be closed in finally.
            Stream outputStream = outputFile.Create();

            if (asciiArmor)
            {
                encryptedOut = outputStream;
				outputStream = new ArmoredOutputStream(encryptedOut);
                // The version header is applied to the armor wrapper before any packet is written.
                SetAsciiVersionHeader(outputStream);
            }

            try
            {
                // Defaults come from the Compression and Cypher properties, parsed through their
                // string names.
                CompressionAlgorithmTag compressionAlgorithm = ParseCompressionAlgorithm(this.Compression.ToString());
                SymmetricKeyAlgorithmTag encAlgorithm = ParseSymmetricAlgorithm(this.Cypher.ToString());

                // With exactly one recipient, that key's preferred algorithms replace the
                // defaults; with several keys the configured ones are used. This path uses
                // withIntegrityCheck as passed, with no EC override.
                if (publicKeys.Length == 1)
                {
                    // determine what algorithms are best for the files based on public key used
                    compressionAlgorithm = this.PreferredCompression(publicKeys[0]);
                    encAlgorithm = this.PreferredCypher(publicKeys[0]);
                }

                SecureRandom random = new SecureRandom();

                // The marker is written ahead of the encrypted packet, so a reader first meets a
                // PgpMarker, which VerifyStream skips.
                if (writePgpMarker)
                {
                    // write the pgp marker packet
                    BcpgOutputStream mOut = new BcpgOutputStream(outputStream);
                    writeMarker(mOut);
                    mOut.Flush();
                }

                // The session key comes from SecureRandom, and the integrity flag selects whether
                // an integrity-protected packet is produced.
                PgpEncryptedDataGenerator encGen = new PgpEncryptedDataGenerator(encAlgorithm, withIntegrityCheck, random);

                foreach (PgpPublicKey key in publicKeys)
                {
                    // Each recipient key adds its own way of recovering the session key, so any
                    // one of the recipients can decrypt.
                    encGen.AddMethod(key);
                }

                // Passing a 1 MiB buffer makes the generator write partial-length packets, so the
                // total size need not be known before streaming.
                using (Stream encryptedOutStream = encGen.Open(outputStream, new byte[1024 * 1024]))
                {
                    PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();

                    using (Stream fileToEncryptStream = dataFile.OpenRead())
                    {
                        // When compression is off, the literal packet goes straight into the
                        // encrypted stream; otherwise it is wrapped in a compressed packet first.
                        if (compressionAlgorithm.Equals(CompressionAlgorithmTag.Uncompressed))
                        {
                            // The literal packet records the data file's name, the current UTC
                            // time and the content type from GetContentType.
                            using (Stream pOut = literalDataGenerator.Open(encryptedOutStream, GetContentType(), dataFile.Name, DateTime.UtcNow, new byte[1024 * 1024]))
                            {
                                BaseLib.PipeAll(fileToEncryptStream, pOut);
                            }
                        }
                        else
                        {
                            PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compressionAlgorithm);
                            using (Stream pOut = literalDataGenerator.Open(compressedDataGenerator.Open(encryptedOutStream), GetContentType(), dataFile.Name, DateTime.UtcNow, new byte[1024 * 1024]))
                            {
                                BaseLib.PipeAll(fileToEncryptStream, pOut);
                            }
                            // The compressor is closed after the literal stream is disposed and
                            // before the encrypted stream's using block ends, so the packets
                            // finish from the inside out.
                            compressedDataGenerator.Close();
                        }
                    }
                }

            }
            catch (PgpException ex)
            {
                // wrap BouncyCode exception
                throw BaseLib.newPGPException(ex);
            }
            finally
            {
            	// The armor wrapper is closed first so its trailer is written, then the raw file
            	// stream. When armor is off, encryptedOut is still null here and outputStream is
            	// the file stream itself.
            	BaseLib.CloseAsciiStream(outputStream);
                BaseLib.CloseAsciiStream(encryptedOut);
            }
		}

        private PgpPublicKey[] ReadPublicKeysFromFiles(FileInfo[] publicKeyFiles)
        {
            // The keys are collected in file order and returned as an array in the same order.
            IList publicKeys = BaseLib.CreateArrayList();

            foreach (FileInfo publicKeyFile in publicKeyFiles)
            {
                using (Stream publicKeyInputStream = publicKeyFile.OpenRead())
                {
                    // ReadPublicKeyForEncryption selects the key to use from each file's contents.
                    PgpPublicKey publicKey = ReadPublicKeyForEncryption (publicKeyInputStream);
                    publicKeys.Add(publicKey);
                }
            }

            return BaseLib.ToArray<PgpPublicKey>(publicKeys);
        }

        private void InternalEncryptStream(Stream dataStream, string fileName, FileInfo[] publicKeyFiles, Stream outputStream, bool asciiArmor, bool withIntegrityCheck, bool writePgpMarker)
		{
            // Resolves key files to keys, then delegates to the internal stream encryptor with the
            // same flags.
            PgpPublicKey[] publicKeys = ReadPublicKeysFromFiles(publicKeyFiles);

            InternalEncryptStream(dataStream, fileName, publicKeys, outputStream, asciiArmor, withIntegrityCheck, writePgpMarker);
		}

        /// <summary>
        /// this is a method which does the actual encryption.
        /// It compresses and erncypts the file
        /// </summary>
        /// <param name="stringToEncrypt"></param>
        /// <param name="publicKeys"></param>
        /// <returns>encrypted string in ascii armor</returns>
        private String InternalEncryptString(String stringToEncrypt, PgpPublicKeyRing[] publicKeys)
        {
            // Collects the armored result in memory; it is turned into a string after the armor
            // wrapper has been disposed.
            MemoryStream outputStream = new MemoryStream();
            try
            {
                // String output is armored in every case, so the result is printable text.
                using (ArmoredOutputStream encryptedOut = new ArmoredOutputStream(outputStream))
                {
                    SetAsciiVersionHeader(encryptedOut);

                    // The integrity check starts off and is switched on only for a single
                    // recipient whose key is EC or ECDsa.
                    bool withIntegrityCheck = false;

                    CompressionAlgorithmTag compressionAlgorithm = ParseCompressionAlgorithm(this.Compression.ToString());
                    SymmetricKeyAlgorithmTag encAlgorithm = ParseSymmetricAlgorithm(this.Cypher.ToString());

                    if (publicKeys.Length == 1)
                    {
                        // determine what algorithms are best for the files based on public key used
                        compressionAlgorithm = this.PreferredCompression(publicKeys[0]);
                        encAlgorithm = this.PreferredCypher(publicKeys[0]);

                        // The algorithm is taken from the ring's key returned by GetPublicKey, so
                        // an EC or ECDsa primary key enables the integrity check.
                        if (publicKeys[0].GetPublicKey().Algorithm.Equals(PublicKeyAlgorithmTag.EC) || publicKeys[0].GetPublicKey().Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa))
                        {
                            // EC keys always get the integrity check
                            withIntegrityCheck = true;
                        }
                    }

                    SecureRandom random = new SecureRandom();

                    PgpEncryptedDataGenerator encGen = new PgpEncryptedDataGenerator(encAlgorithm, withIntegrityCheck, random);

                    foreach (PgpPublicKeyRing pgpPublicKeyRing in publicKeys)
                    {
                        // Each ring is reduced to its encryption key before it is added as a
                        // recipient.
                        PgpPublicKey key = ReadPublicKeyForEncryption(pgpPublicKeyRing);
                        encGen.AddMethod(key);
                    }

                    using (Stream encryptedOutStream = encGen.Open(encryptedOut, new byte[1024 * 1024]))
                    {
                        // The string is encoded as UTF-8 before it is encrypted.
                        using (Stream stringToEncryptStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt.ToCharArray())))
                        {
                            // The compressor is created on both branches and closed afterwards,
                            // even when the uncompressed branch never opened it.
                            PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compressionAlgorithm);
                            PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();

                            if (compressionAlgorithm.Equals(CompressionAlgorithmTag.Uncompressed))
                            {
                                // The literal packet is marked as text, with the fixed name
                                // "text.txt" and the current UTC time.
                                using (Stream pOut = literalDataGenerator.Open(encryptedOutStream, PgpLiteralData.Text, "text.txt", DateTime.UtcNow, new byte[1024 * 1024]))
                                {
                                    BaseLib.PipeAll(stringToEncryptStream, pOut);
                                }
                            }
                            else
                            {
                                using (Stream pOut = literalDataGenerator.Open(compressedDataGenerator.Open(encryptedOutStream), PgpLiteralData.Text, "text.txt", DateTime.UtcNow, new byte[1024 * 1024]))
                                {
                                    BaseLib.PipeAll(stringToEncryptStream, pOut);
                                }
                            }

                            compressedDataGenerator.Close();
                        }
                    }
                }

                // Read after the armor's using block has ended, so the armor trailer is already in
                // the buffer.
                return BaseLib.AsciiGetString(outputStream);
            }
            catch (PgpException ex)
            {
                // wrap BouncyCode exception
                throw BaseLib.newPGPException(ex);
            }
            finally
            {
                // The memory buffer is closed after the string has been taken, and also when an
                // exception is thrown.
                BaseLib.CloseAsciiStream(outputStream);
            }
        }

        /// <summary>
        /// this is a method which does the actual encryption.
        /// It compresses and erncypts the file
        /// </summary>
        /// <param name="stringToEncrypt"></param>
        /// <param name="publicKeys"></param>
        /// <returns>encrypted string in ascii armor</returns>
        private String InternalEncryptString(String stringToEncrypt, PgpPublicKey[] publicKeys)
        {
            // Same flow as the key-ring overload, except that the keys are used directly without
            // ring lookup.
            MemoryStream outputStream = new MemoryStream();
            try
            {
                using (ArmoredOutputStream encryptedOut = new ArmoredOutputStream(outputStream))
                {
                    SetAsciiVersionHeader(encryptedOut);

                    bool withIntegrityCheck = false;
                    
                    CompressionAlgorithmTag compressionAlgorithm = ParseCompressionAlgorithm(this.Compression.ToString());
                    SymmetricKeyAlgorithmTag encAlgorithm = ParseSymmetricAlgorithm(this.Cypher.ToString());

                    if (publicKeys.Length == 1)
                    {
                        // determine what algorithms are best for the files based on public key used
                        compressionAlgorithm = this.PreferredCompression(publicKeys[0]);
                        encAlgorithm = this.PreferredCypher(publicKeys[0]);

                        // The algorithm is read from the key itself; only EC or ECDsa with a
                        // single recipient enables the integrity check.
                        if (publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.EC) || publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa))
                        {
                            // EC keys always get the integrity check
                            withIntegrityCheck = true;
                        }
                    }

                    SecureRandom random = new SecureRandom();

                    PgpEncryptedDataGenerator encGen = new PgpEncryptedDataGenerator(encAlgorithm, withIntegrityCheck, random);

                    foreach (PgpPublicKey key in publicKeys)
                    {
                        // Every key given becomes a recipient, with no selection of an encryption
                        // subkey.
                        encGen.AddMethod(key);
                    }

                    using (Stream encryptedOutStream = encGen.Open(encryptedOut, new byte[1024 * 1024]))
                    {
                        using (Stream stringToEncryptStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt.ToCharArray())))
                        {
                            PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compressionAlgorithm);
                            PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();

                            if (compressionAlgorithm.Equals(CompressionAlgorithmTag.Uncompressed))
                            {
                                using (Stream pOut = literalDataGenerator.Open(encryptedOutStream, PgpLiteralData.Text, "text.txt", DateTime.UtcNow, new byte[1024 * 1024]))
                                {
                                    BaseLib.PipeAll(stringToEncryptStream, pOut);
                                }
                            }
                            else
                            {
                                // Compressed path: literal packet inside compressed packet inside
                                // encrypted packet inside armor.
                                using (Stream pOut = literalDataGenerator.Open(compressedDataGenerator.Open(encryptedOutStream), PgpLiteralData.Text, "text.txt", DateTime.UtcNow, new byte[1024 * 1024]))
                                {
                                    BaseLib.PipeAll(stringToEncryptStream, pOut);
                                }
                            }
                            
                            compressedDataGenerator.Close();
                        }
                    }
                }

                // The armored text is complete here because the armor's using block has ended.
                return BaseLib.AsciiGetString(outputStream);
            }
            catch (PgpException ex)
            {
                // wrap BouncyCode exception
                throw BaseLib.newPGPException(ex);
            }
            finally
            {
                BaseLib.CloseAsciiStream(outputStream);
            }
        }

		internal void InternalEncryptStream(Stream dataStream,
		                           String fileName,
		                           PgpPublicKey[] publicKeys,
		                           Stream outputStream,
		                           bool asciiArmor, bool withIntegrityCheck, bool writePgpMarker )
		{
			// A null or empty name is replaced by the CONSOLE constant, so the literal packet
			// always carries some name.
			if (fileName == null || string.Empty.Equals(fileName) ) 
			{
				fileName = CONSOLE;
			}

			// Stream.Null is only a placeholder. When armor is on, encryptedOut holds the caller's
			// stream and tmpOut the armor wrapper written to it.
			Stream encryptedOut = Stream.Null;
			Stream tmpOut = outputStream;

			/* 
			 * show output of the encrypted stream to user in ASCII armoed format if desired
			 */
			if (asciiArmor) {
				encryptedOut = tmpOut;
				
				tmpOut = new ArmoredOutputStream(encryptedOut);
                // The version header is set on the armor wrapper before the marker or the
                // encrypted packet is written.
                SetAsciiVersionHeader(tmpOut);
			}
	
            
            // go ahead and write the file down!
            CompressionAlgorithmTag compressionAlgorithm = ParseCompressionAlgorithm ( Compression.ToString() );
            // Defaults come from the Compression and Cypher properties; the single-key case below
            // may replace them.
            SymmetricKeyAlgorithmTag encAlgorithm = ParseSymmetricAlgorithm(Cypher.ToString());

            if (publicKeys.Length == 1)
            {
                // determine what algorithm are the best for the files based on public key used
                compressionAlgorithm = this.PreferredCompression(publicKeys[0]);
                encAlgorithm = this.PreferredCypher(publicKeys[0]);
                
                // For a single EC or ECDsa recipient the integrity check is forced on, overriding
                // the caller's withIntegrityCheck.
                if (publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.EC) || publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa))
                {
                    // EC keys always get the integrity check
                    withIntegrityCheck = true;
                }
            }

            var random = new SecureRandom();

            PgpEncryptedDataGenerator encGen = new PgpEncryptedDataGenerator(encAlgorithm, withIntegrityCheck, random);

            foreach (PgpPublicKey key in publicKeys)
            {
                encGen.AddMethod(key);
            }

            // The marker goes in before the encrypted packet, behind the armor when armor is on.
            if (writePgpMarker)
            {
                // write the pgp marker packet
                BcpgOutputStream tOut = new BcpgOutputStream(tmpOut);
                writeMarker(tOut);
                tOut.Flush();
            }

            // The 1 MiB buffer gives partial-length packets, so a stream of unknown length can be
            // encrypted.
            using (Stream encryptedOutStream = encGen.Open(tmpOut, new byte[1024 * 1024]))
			{
                PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compressionAlgorithm);
                // Starts as null so that the finally block can tell whether the generator was ever
                // created.
                PgpLiteralDataGenerator literalDataGenerator = null;
                Stream pOut = null;
                try
                {
                    literalDataGenerator = new PgpLiteralDataGenerator();

                    if (compressionAlgorithm.Equals(CompressionAlgorithmTag.Uncompressed))
                    {
                        // The literal packet carries fileName, which may be CONSOLE, together with
                        // the current UTC time.
                        using (pOut = literalDataGenerator.Open(encryptedOutStream, GetContentType(), fileName, DateTime.UtcNow, new byte[1024 * 1024]))
                        {
                            BaseLib.PipeAll(dataStream, pOut);
                        }
                    }
                    else
                    {
                        using (pOut = literalDataGenerator.Open(compressedDataGenerator.Open(encryptedOutStream), GetContentType(), fileName, DateTime.UtcNow, new byte[1024 * 1024]))
                        {
                            BaseLib.PipeAll(dataStream, pOut);
                        }
                    }
				}
				finally 
				{
				    if (literalDataGenerator != null)
				    {
				        // The literal generator is closed in finally, so its packet is ended even
				        // if piping the data throws.
				        literalDataGenerator.Close();
				    }
				}
                
				// The compressor is closed after the literal packet and before the encrypted
				// stream's using block ends, keeping the nesting order.
				compressedDataGenerator.Close();				
			}

			if (asciiArmor) 
			{
			    // When armor is off, nothing is closed here and the caller keeps its stream open.
			    BaseLib.CloseAsciiStream ( tmpOut );			    
			}	
		}

	    private void InternalSignAndEncryptStream(Stream inputStream,		    
	                                      string embeddedFileName,
	                                      Stream privateKeyStream,
	                                      string password,
	                                      string pbePassword,
	                                      Stream[] publicKeyStreams,
	                                      Stream outputStream,
	                                      DateTime accessTime, bool armor, bool withIntegrityCheck )
	    {
            // Forwards every argument to the longer overload, adding false as the final argument.
            InternalSignAndEncryptStream(inputStream, embeddedFileName, privateKeyStream,
                                         password, pbePassword, publicKeyStreams, outputStream, accessTime, armor, withIntegrityCheck, false);
        }
	}		
}

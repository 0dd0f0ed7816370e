using System;
using System.Text;
using CalvoRia.BC;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Utilities;
using CalvoRia.Pgp.Exceptions;

/** <summary>
 *  Contains all Encyption/Decryption functionality.
 *
 *  Methods for <b>standard PGP</b> Encryption and Decryption
 *  of files,streams and data.</summary> */

namespace CalvoRia.Pgp {
	public partial class PGPLib {

		#region *** SIGN_METHODS ***

        /// <summary>
        /// This method will create a OpenPGP V3 signature on the data provided.
        /// 
        /// V3 signatures don't support some features so that specific version should be used only
        /// when there is some client application that doesn't know how to verify signatures created by version 4 signing.
        /// 
        /// This method is supported ONLY when using the BouncyCastle implementation of the OpenPGP protocol.
        /// </summary>
        /// <param name="dataStream">The data that needs to be signed</param>
        /// <param name="internalFileName">The name of the file that will be sent together with the signature</param>
        /// <param name="privateKeyStream">The key that will be used to sign the data</param>
        /// <param name="privateKeyPassword">The passphrase of the private key</param>
        /// <param name="outStream">The output stream where the signed content will be written</param>
        /// <param name="asciiArmor">Should the content be ASCII armored or not</param>
        public void SignStreamV3(Stream dataStream, string internalFileName, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // A null or empty name is replaced by the CONSOLE marker, so the literal packet always
            // carries a name.
            if (internalFileName == null || String.Empty.Equals(internalFileName))
            {
                internalFileName = CONSOLE;
            }

            // Holds the caller's stream while outStream becomes the armor wrapper.
            Stream originalOutStream = null; //the original OutputStream (this should be used for Ascii-armor)
            if (asciiArmor == true)
            {
                originalOutStream = outStream;
                outStream = new ArmoredOutputStream(originalOutStream);
                SetAsciiVersionHeader(outStream);
            }

            // Fails in ReadSigningSecretKey when no signing key is found in the stream.
            PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
            PgpPrivateKey privateKey = BaseLib.ExtractPrivateKey(secretKey, privateKeyPassword);
            PgpSignatureGenerator sGen = new PgpSignatureGenerator(secretKey.PublicKey.Algorithm, ParseHashAlgorithm(hash.ToString()));

            // The hash covers the raw input bytes, because the type is BinaryDocument.
            sGen.InitSign(PgpSignature.BinaryDocument, privateKey);

            // SetHashedSubpackets replaces the previous set on every pass, so only the last user
            // id ends up as the signer user id. A key with no user ids gets no such subpacket.
            foreach (string userId in secretKey.PublicKey.GetUserIds())
            {
                PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();

                spGen.SetSignerUserId(false, userId);
                sGen.SetHashedSubpackets(spGen.Generate());
            }

            CompressionAlgorithmTag compression = PreferredCompression(secretKey.PublicKey);
            PgpCompressedDataGenerator dataGenerator = new PgpCompressedDataGenerator(compression);
            BcpgOutputStream bOut = null;
            // With no compression, packets go straight to the output, and no compressed-data
            // packet is written around them.
            if (compression.Equals(CompressionAlgorithmTag.Uncompressed))
            {
                bOut = new BcpgOutputStream(outStream);
            }
            else
            {
                // Packets are written inside a compressed-data packet that uses the key's
                // preferred algorithm.
                bOut = new BcpgOutputStream(dataGenerator.Open(outStream));
            }

            // The whole input is buffered in memory, because the signature packet is written
            // before the literal data. Memory use grows with the input size.
            MemoryStream msr = new MemoryStream();
            int ch = 0;

            // The input is read one byte at a time. Each byte is both hashed and kept for the
            // literal packet, so the two always hold the same bytes.
            while ((ch = dataStream.ReadByte()) >= 0)
            {
                msr.WriteByte((byte)ch);
                sGen.Update((byte)ch);
            }

            // The signature is written ahead of the literal data. This is why the data had to be
            // hashed and buffered first.
            sGen.Generate().Encode(bOut);

            PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();
            // The literal packet takes its name from internalFileName, with a 1MB buffer. Its
            // content type comes from the class setting rather than being fixed here.
            Stream lOut = literalDataGenerator.Open(
                                                bOut,
                                                GetContentType(),
                                                internalFileName,
                                                DateTime.UtcNow,
                                                new byte[1024 * 1024]);

            try
            {
                // Writes the buffered bytes that were hashed above into the literal packet.
                BaseLib.WriteLiteralData(lOut,msr);
            }
            finally
            {
                // The literal stream is disposed even when writing fails, so that its packet is
                // terminated.
                lOut.Dispose();
            }

            // Closing the compressed stream ends the compressed packet. This must come after the
            // literal packet is closed and before the armor is closed.
            dataGenerator.Close();

            if (asciiArmor == true)
            {
                // Closing the armor writes its checksum and END line. Skipping it leaves
                // unreadable armored output.
                BaseLib.CloseAsciiStream(outStream);
            }

        }

        /// <summary>
        /// This method will create a OpenPGP V3 signature on the data provided using the KeyStore class.
        /// The private key with the given user id is found and used to create the signature.
        /// 
        /// V3 signatures don't support some features so that specific version should be used only
        /// when there is some client application that doesn't know how to verify signatures created by version 4 signing.
        /// 
        /// This method is supported ONLY when using the BouncyCastle implementation of the OpenPGP protocol.
        /// </summary>
        /// <param name="dataStream">The data that needs to be signed</param>
        /// <param name="internalFileName">The name of the file that will be sent together with the signature</param>
        /// <param name="keyStore">The format class that holds the keyring/s that will be used to search the private key</param>
        /// <param name="privateKeyUserId">The userid of the private key in the keyStore that will be signing the data. 
        /// In case you wish to use the master key, supply null value for this parameter.</param>
        /// <param name="privateKeyPassword">The passphrase of the private key</param>
        /// <param name="outStream">The output stream where the signed content will be written</param>
        /// <param name="asciiArmor">Should the content be ASCII armored or not</param>
        public void SignStreamV3(Stream dataStream, string internalFileName, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // The key with this user id is pulled out of the store into a key ring stream, which
            // is then handled like a key file.
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId);
            SignStreamV3(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        /// <summary>
        /// This method will create a OpenPGP V3 signature on the data provided using the KeyStore class.
        /// The private key with the given key id is found and used to create the signature.
        /// 
        /// V3 signatures don't support some features so that specific version should be used only
        /// when there is some client application that doesn't know how to verify signatures created by version 4 signing.
        /// 
        /// This method is supported ONLY when using the BouncyCastle implementation of the OpenPGP protocol.
        /// </summary>
        /// <param name="dataStream">The data that needs to be signed</param>
        /// <param name="internalFileName">The name of the file that will be sent together with the signature</param>
        /// <param name="keyStore">The format class that holds the keyring/s that will be used to search the private key</param>
        /// <param name="privateKeyId">The keyid of the private key in the keyStore that will be signing the data. 
        /// In case you wish to use the master key, supply null value for this parameter.</param>
        /// <param name="privateKeyPassword">The passphrase of the private key</param>
        /// <param name="outStream">The output stream where the signed content will be written</param>
        /// <param name="asciiArmor">Should the content be ASCII armored or not</param>
        public void SignStreamV3(Stream dataStream, string internalFileName, KeyStore keyStore, long privateKeyId, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // Same as the user id overload, but the key is looked up by key id.
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId);
            SignStreamV3(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        /// <summary>
        /// This method will create a OpenPGP V3 signature on the data stored in the file provided.
        /// 
        /// V3 signatures don't support some features so that specific version should be used only
        /// when there is some client application that doesn't know how to verify signatures created by version 4 signing.
        /// 
        /// This method is supported ONLY when using the BouncyCastle implementation of the OpenPGP protocol.
        /// </summary>
        /// <param name="fileName">The name (with full path) of the file containing the data to be signed</param>
        /// <param name="privateKeyStream">The key that will be used to sign the data</param>
        /// <param name="privateKeyPassword">The passphrase of the private key</param>
        /// <param name="outStream">The output stream where the signed content will be written</param>
        /// <param name="asciiArmor">Should the content be ASCII armored or not</param>
        public void SignFileV3(string fileName, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // The file is opened read-only and closed even if signing throws.
            Stream dataStream = File.OpenRead(fileName);
            try
            {
                FileInfo fi = new FileInfo(fileName);
                // Only the file name, without its path, goes into the literal packet.
                SignStreamV3(dataStream, fi.Name, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
            }
            finally
            {
                dataStream.Dispose();
            }

        }

        /// <summary>
        /// This method will create a OpenPGP signature on the string provided.
        /// 
        /// After the method returns the signed string, those wishing to save it as ASCII text
        /// should use ASCII Armor on the output stream provided.
        /// 
        /// </summary> 
        /// <param name="stringToSign">The string that contains the data that needs to be signed</param>
        /// <param name="privateKeyStream">The key that will be used to sign the data</param>
        /// <param name="privateKeyPassword">The passphrase of the private key</param>
        public string SignString(string stringToSign, Stream privateKeyStream, string privateKeyPassword)
        {
            PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
            PgpPrivateKey privateKey = BaseLib.ExtractPrivateKey(secretKey, privateKeyPassword);
            PgpSignatureGenerator sGen = new PgpSignatureGenerator(secretKey.PublicKey.Algorithm, ParseHashAlgorithm(hash.ToString()));

            sGen.InitSign(PgpSignature.BinaryDocument, privateKey);

            // As with the other signers, each pass overwrites the hashed subpackets, so only the
            // last user id is kept.
            foreach (string userId in secretKey.PublicKey.GetUserIds())
            {
                PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();

                spGen.SetSignerUserId(false, userId);
                sGen.SetHashedSubpackets(spGen.Generate());
            }

            CompressionAlgorithmTag compression = PreferredCompression(secretKey.PublicKey);
            PgpCompressedDataGenerator dataGenerator = new PgpCompressedDataGenerator(compression);

            /* even with ASCII armor the signed string should be put inside two '-----BEGIN PGP MESSAGE-----'
             * delimters so we place a memory stream(using ASCII armor) which will be properly converted later
             */
            MemoryStream byteStream = new MemoryStream();

            /* create an armored stream, no AsciiArmor flag needed since the signing procedure always uses it
             */
            ArmoredOutputStream aOut = new ArmoredOutputStream(byteStream);

            try
            {
                SetAsciiVersionHeader(aOut);

                BcpgOutputStream bOut = null;
                // With no compression, packets go to the armor directly, without a compressed-data
                // wrapper.
                if (compression.Equals(CompressionAlgorithmTag.Uncompressed))
                {
                    bOut = new BcpgOutputStream(aOut);
                }
                else
                {
                    bOut = new BcpgOutputStream(dataGenerator.Open(aOut));
                }

                // The one-pass header comes before the literal data. It lets a reader hash while
                // reading, and it must match the signature written after the data.
                sGen.GenerateOnePassVersion(false).Encode(bOut);

                PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();
                // The literal packet is marked as text, named text.txt, with its length taken from
                // the string's UTF-8 byte count.
                Stream lOut = literalDataGenerator.Open(bOut,
                                                        PgpLiteralData.Text,
                                                        "text.txt",
                                                        System.Text.Encoding.UTF8.GetByteCount(stringToSign),
                                                        DateTime.Now);

                try
                {
                    // The string is both hashed and stored as UTF-8 bytes, so a verifier has to
                    // use UTF-8 as well.
                    Stream stringStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(stringToSign));
                    try
                    {
                        byte[] buff = new byte[1024 * 1024]; //1MB
                        int len = 0;

                        // Each chunk is written to the literal packet and fed to the hash
                        // together, so the signed bytes and the stored bytes stay equal.
                        while ((len = stringStream.Read(buff, 0, buff.Length)) > 0)
                        {
                            lOut.Write(buff, 0, len);
                            sGen.Update(buff, 0, len);
                        }
                    }
                    finally
                    {
                        stringStream.Dispose();
                    }
                }
                finally
                {
                    lOut.Dispose();
                }

                // The signature follows the literal data, matching the one-pass header written
                // earlier. It needs every byte to be hashed first.
                sGen.Generate().Encode(bOut);
                // Close order is literal, then compressed, then armor, innermost first. Any other
                // order corrupts the packets.
                literalDataGenerator.Close();
                dataGenerator.Close();
            }
            finally
            {
                // Disposing the armor writes its trailer. byteStream stays readable, because only
                // the armor wrapper is disposed.
                aOut.Dispose();
            }

            /* convert the ASCII stream into byte ASCII byte array and returns it
             * 
             * please do not close the byteStream
             */
            return BaseLib.AsciiGetString(byteStream);

        }

        /// <summary>
        /// This method will create a OpenPGP version 3 signature on the string provided.
        /// 
        /// V3 signatures don't support some features so that specific version should be used only
        /// when there is some client application that doesn't know how to verify signatures created by version 4 signing.
        /// 
        /// After the method returns the signed string, those wishing to save it as ASCII text
        /// should use ASCII Armor on the output stream provided.
        /// 
        /// This method is supported ONLY when using the BouncyCastle implementation of the OpenPGP protocol.
        /// 
        /// </summary> 
        /// <param name="stringToSign">The string that contains the data that needs to be signed</param>
        /// <param name="privateKeyStream">The key that will be used to sign the data</param>
        /// <param name="privateKeyPassword">The passphrase of the private key</param>
        public string SignStringV3(string stringToSign, Stream privateKeyStream, string privateKeyPassword)
        {
            // The armored result is collected in memory and returned as text.
            MemoryStream outStream = new MemoryStream();
            // The string is signed as UTF-8 bytes.
            Stream dataStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(stringToSign));
            try
            {
                ArmoredOutputStream aOut = new ArmoredOutputStream(outStream);
                try
                {
                    SetAsciiVersionHeader(aOut);

                    PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
                    PgpPrivateKey privateKey = BaseLib.ExtractPrivateKey(secretKey, privateKeyPassword);
                    PgpSignatureGenerator sGen = new PgpSignatureGenerator(secretKey.PublicKey.Algorithm, ParseHashAlgorithm(hash.ToString()));

                    sGen.InitSign(PgpSignature.BinaryDocument, privateKey);

                    foreach (string userId in secretKey.PublicKey.GetUserIds())
                    {
                        PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();

                        spGen.SetSignerUserId(false, userId);
                        sGen.SetHashedSubpackets(spGen.Generate());
                    }

                    CompressionAlgorithmTag compression = PreferredCompression(secretKey.PublicKey);
                    PgpCompressedDataGenerator dataGenerator = new PgpCompressedDataGenerator(compression);
                    BcpgOutputStream bOut = null;

                    // This always opens a compressed-data packet with the preferred algorithm,
                    // without the uncompressed branch the other signers have.
                    bOut = new BcpgOutputStream(dataGenerator.Open(aOut));

                    // The input is buffered so the signature can be written before the literal
                    // data.
                    MemoryStream msr = new MemoryStream();
                    byte[] buff = new byte[1024 * 1024]; //1MB
                    int len = 0;

                    while ((len = dataStream.Read(buff, 0, buff.Length)) > 0)
                    {
                        msr.Write(buff, 0, len);
                        sGen.Update(buff, 0, len);
                    }
                    
                    // The signature is written ahead of the literal packet, as in SignStreamV3.
                    sGen.Generate().Encode(bOut);

                    PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();
                    // The literal length is msr.Position, which after the copy loop equals the
                    // number of bytes buffered. For example, a 5-byte string gives 5.
                    Stream lOut = literalDataGenerator.Open(
                                                        bOut,
                                                        PgpLiteralData.Text,
                                                        "text.txt",
                                                        msr.Position,
                                                        DateTime.UtcNow);

                    BaseLib.WriteLiteralData(lOut, msr);
                    // Literal first, then compressed, then armor when it is disposed below. This
                    // is the innermost-first close order.
                    literalDataGenerator.Close();
                    dataGenerator.Close();
                }
                finally
                {
                    aOut.Dispose();
                }
            }
            finally
            {
                dataStream.Dispose();
            }

            /* convert the ASCII stream into byte ASCII byte array and returns it
             * 
             * please do not close the byteStream
             */
            return BaseLib.AsciiGetString(outStream);

        }


        /// <summary>
        /// This method will create a V3 OpenPGP signature on the string provided.
        /// 
        /// V3 signatures don't support some features so that specific version should be used only
        /// when there is some client application that doesn't know how to verify signatures created by version 4 signing.
        /// 
        /// After the method returns the signed string, those wishing to save it as ASCII text
        /// should use ASCII Armor on the output stream provided.
        /// 
        /// This method is supported ONLY when using the BouncyCastle implementation of the OpenPGP protocol.
        /// </summary> 
        /// <param name="stringToSign">The string that contains the data that needs to be signed</param>
        /// <param name="privateKey">The key that will be used to sign the data. Could be a file path or a string</param>
        /// <param name="privateKeyPassword">The passphrase of the private key</param>
        public string SignStringV3(string stringToSign, string privateKey, string privateKeyPassword)
        {
            // A value naming an existing file is treated as a key file. Anything else is parsed as
            // key text. A key string that happens to match an existing path would be read as a
            // file.
            if (File.Exists(privateKey))
            {
                Stream privateKeyFile = File.OpenRead(privateKey);

                try
                {
                    return SignStringV3(stringToSign, privateKeyFile, privateKeyPassword);
                }
                finally
                {
                    privateKeyFile.Dispose();
                }
            }
            else
            {
                // Key text is converted as ASCII, which suits armored keys.
                Stream privateKeyStream = new MemoryStream(BaseLib.AsciiGetBytes(privateKey));
                try
                {
                    return SignStringV3(stringToSign, privateKeyStream, privateKeyPassword);
                }
                finally
                {
                    privateKeyStream.Dispose();
                }
            }
        }

        /// <summary>
        /// This method will create a OpenPGP signature on the string provided.
        /// 
        /// After the method returns the signed string, those wishing to save it as ASCII text
        /// should use ASCII Armor on the output stream provided.
        /// 
        /// </summary> 
        /// <param name="message">The string that contains the data that needs to be signed</param>
        /// <param name="privateKey">The key that will be used to sign the data. Could be a file path or a string</param>
        /// <param name="privateKeyPassword">The passphrase of the private key</param>
        public string SignString(string message, string privateKey, string privateKeyPassword)
        {
            // Same file-or-text rule as SignStringV3. The file branch goes through the FileInfo
            // overload.
            if (File.Exists(privateKey))
            {
                FileInfo f = new FileInfo(privateKey);
                return SignString(message, f, privateKeyPassword);
            }
            else
            {
                // The in-memory key stream is disposed once signing returns or throws.
                Stream privateKeyStream = new MemoryStream(BaseLib.AsciiGetBytes(privateKey));
                try
                {
                    return SignString(message, privateKeyStream, privateKeyPassword);
                }
                finally
                {
                    privateKeyStream.Dispose();                        
                }
            }
        }

        /// <summary>
        /// This method will create a PGP signature on the string provided.
        /// 
        /// After the method returns the signed string, those wishing to save it as ASCII text
        /// should use ASCII Armor on the output stream provided.
        /// </summary> 
        /// <param name="stringToSign">The string that contains the data that needs to be signed</param>
        /// <param name="privateKeyFile">Stream to the key that will be used to sign the data</param>
        /// <param name="privateKeyPassword">The passphrase of the private key</param>
        public string SignString(String stringToSign, FileInfo privateKeyFile, string privateKeyPassword)
		{
			// The key file is closed even when signing fails.
			Stream privateKeyStream = privateKeyFile.OpenRead();
            try
            {
                return SignString(stringToSign, privateKeyStream, privateKeyPassword);
            }
            finally
            {
                privateKeyStream.Dispose();
            }
		}

        /// <summary>
        /// This method will create a OpenPGP signature on the string provided, using any password-protected GPG key from the given keystore.
        /// 
        /// After the method returns the signed string, those wishing to save it as ASCII text
        /// should use ASCII Armor on the output stream provided.
        /// </summary> 
        /// <param name="stringToSign">The string that contains the data that needs to be signed</param>
        /// <param name="keyStore">The key store that will be used to look up the key by the provided user ID</param>
        /// <param name="privateKeyUserId">User ID of the PGP key belonging to the keystore that should be used</param>
        /// <param name="privateKeyPassword">The passphrase of the private key</param>
        public string SignString(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword)
        {
            // The key is pulled from the store by user id.
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId);
            return SignString(stringToSign, privateKeyStream, privateKeyPassword);
        }

        /// <summary>
        /// This method will create a OpenPGP signature on the string provided, using the key with the given id.
        /// 
        /// After the method returns the signed string, those wishing to save it as ASCII text
        /// should use ASCII Armor on the output stream provided.
        /// </summary> 
        /// <param name="stringToSign">The string that contains the data that needs to be signed</param>
        /// <param name="keyStore">The key store that will be used to look up the key by the provided user ID</param>
        /// <param name="privateKeyId">The id of the OpenPGP private key belonging to the key store that should be used</param>
        /// <param name="privateKeyPassword">The passphrase of the private key</param>
        public string SignString(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword)
        {
            // The key is pulled from the store by key id.
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId);
            return SignString(stringToSign, privateKeyStream, privateKeyPassword);
        }
        
		/// <summary>
        /// This method will create an OpenPGP version 3 signature on the string provided.
        /// 
        /// V3 signatures don't support some features so that specific version should be used only
        /// when there is some client application that doesn't know how to verify signatures created by version 4 signing.
		/// 
		/// After the method returns the signed string, those wishing to save it as ASCII text
		/// should use ASCII Armor on the output stream provided.
		/// 
		/// This method is supported ONLY when using the BouncyCastle implementation of the OpenPGP protocol.
		/// 
		/// </summary> 
        /// <param name="stringToSign">The string that contains the data that needs to be signed</param>
        /// <param name="keyStore">The key store that will be used to look up the key by the provided key id</param>
        /// <param name="privateKeyId">The id of the OpenPGP private key belonging to the key store that should be used</param>
        /// <param name="privateKeyPassword">The passphrase of the private key</param>
        public string SignStringV3(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword)
        {
            // The key is pulled from the store by key id, then signed like a key stream.
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId);
            return SignStringV3(stringToSign, privateKeyStream, privateKeyPassword);
        }
        
		/// <summary>
        /// This method will create an OpenPGP version 3 signature on the string provided.
        /// 
        /// V3 signatures don't support some features so that specific version should be used only
        /// when there is some client application that doesn't know how to verify signatures created by version 4 signing.
		/// 
		/// After the method returns the signed string, those wishing to save it as ASCII text
		/// should use ASCII Armor on the output stream provided.
		/// 
		/// This method is supported ONLY when using the BouncyCastle implementation of the OpenPGP protocol.
		/// 
		/// </summary> 
        /// <param name="stringToSign">The string that contains the data that needs to be signed</param>
        /// <param name="keyStore">The key store that will be used to look up the key by the provided user id</param>
        /// <param name="privateKeyUserId">User ID of the PGP key belonging to the keystore that should be used</param>
        /// <param name="privateKeyPassword">The passphrase of the private key</param>
        public string SignStringV3(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword)
        {
            // The key is pulled from the store by user id.
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId);
            return SignStringV3(stringToSign, privateKeyStream, privateKeyPassword);
        }
        

        /// <summary>
        /// This method encrypts/signs the given file using the keystore (using the key with the given
        /// user id for signing) and while saving the result in signedFileName with ASCII armor if specified.
        /// 
        /// This method will not compress or encrypt files, only sign them. To encrypt and sign use the static PGPLib's
        /// SignFile() and EncryptFile() methods in combination. Compression can also be used with them.
        /// </summary>
        /// <param name="fileName">File name and path that need to be encrypted</param>
        /// <param name="keyStore">The key store that will be used to look up the signing private key by the provided user ID</param>
        /// <param name="userId">User ID of the PGP key belonging to the keystore that should be used</param>
        /// <param name="privateKeyPassword">Password for the selected key</param>
        /// <param name="signedFileName">The file (full path and name) in which the encrypted output will be writen.
        /// In case that file already exist it will be overwritten by the new ciphertext.
        /// </param>
        /// <param name="asciiArmor">Should the content be additionaly ascii armoured</param>
        public void SignFile(string fileName,
                            KeyStore keyStore,
                            string userId,
                            string privateKeyPassword,
                            string signedFileName,
                            bool asciiArmor)
        {
            try
            {
                // File.Create truncates an existing file, so the old content is already gone if
                // signing fails later.
                Stream outputStream = File.Create(signedFileName);
                try
                {
                    Stream privateStream = createPrivateRingStream(keyStore, userId);
                    try
                    {
                        SignFile(
                                fileName,
                                privateStream,
                                privateKeyPassword,
                                outputStream,
                                asciiArmor);
                    }
                    finally
                    {
                        // The key ring stream built from the store is disposed here, once signing
                        // has finished.
                        privateStream.Dispose();
                    }

                }
                finally
                {
                    outputStream.Dispose();
                }
            }
            catch (Exception e)
            {
                // Delete runs after the finally blocks have closed the output stream, so the file
                // is no longer held open.
                File.Delete(signedFileName);
                throw e;
            }
        }

        /// <summary>
        /// This method encrypts/signs the given file using the keystore (using the key with the given
        /// id for signing) and while saving the result in signedFileName with ASCII armor if specified.
        /// 
        /// This method will not compress or encrypt files, only sign them. To encrypt and sign use the static PGPLib's
        /// SignFile() and EncryptFile() methods in combination. Compression can also be used with them.
        /// </summary>
        /// <param name="fileName">File name and path that need to be encrypted</param>
        /// <param name="keyStore">The key store that will be used to look up the signing private key by the provided id</param>
        /// <param name="keyId">The id of the OpenPGP private key belonging to the key store that should be used</param>
        /// <param name="privateKeyPassword">Password for the selected key</param>
        /// <param name="signedFileName">The file (full path and name) in which the encrypted output will be writen.
        /// In case that file already exist it will be overwritten by the new ciphertext.
        /// </param>
        /// <param name="asciiArmor">Should the content be additionaly ascii armoured</param>
        public void SignFile(string fileName,
                    KeyStore keyStore,
                    long keyId,
                    string privateKeyPassword,
                    string signedFileName,
                    bool asciiArmor)
        {
            try
            {
                // Same create, sign, and delete-on-failure pattern as the user id overload.
                Stream outputStream = File.Create(signedFileName);
                try
                {
                    Stream privateStream = createPrivateRingStream(keyStore,keyId);
                    try
                    {
                        SignFile(
                                fileName,
                                privateStream,
                                privateKeyPassword,
                                outputStream,
                                asciiArmor);
                    }
                    finally
                    {
                        privateStream.Dispose();
                    }

                }
                finally
                {
                    outputStream.Dispose();
                }
            }
            catch (Exception e)
            {
                // Removes the partial output before the error is rethrown.
                File.Delete(signedFileName);
                throw e;
            }
        }


        /// <summary>
        /// This method will create an OpenPGP V3 signature on the data stored in the given file using the key
        /// with the given id inside the given keystore for signing. ASCII Armor can also be used.
        /// 
        /// V3 signatures don't support some features so that specific version should be used only
        /// when there is some client application that doesn't know how to verify signatures created by version 4 signing.
        /// 
        /// This method is supported ONLY when using the BouncyCastle implementation of the OpenPGP protocol.
        /// </summary>
        /// <param name="fileName">The name of the file (full path) that need to be signed</param>
        /// <param name="keyStore">The key store that will be used to look up the signing private key by the provided id</param>
        /// <param name="keyId">The id of the OpenPGP private key belonging to the key store that should be used</param>
        /// <param name="privateKeyPassword">The passphrase of the private key</param>
        /// <param name="signedFileName">The file (full path and name) in which the signed output will be writen.
        /// In case that file already exist it will be overwritten by the new data.
        /// </param>
        /// <param name="asciiArmor">Should the content be additionaly ascii armoured</param>
        public void SignFileV3(string fileName,
            KeyStore keyStore,
            long keyId,
            string privateKeyPassword,
            string signedFileName,
            bool asciiArmor)
        {
            // Same pattern as SignFile, but it signs through SignFileV3.
            try
            {
                Stream outputStream = File.Create(signedFileName);
                try
                {
                    Stream privateStream = createPrivateRingStream(keyStore, keyId);
                    try
                    {
                        SignFileV3(
                                fileName,
                                privateStream,
                                privateKeyPassword,
                                outputStream,
                                asciiArmor);
                    }
                    finally
                    {
                        privateStream.Dispose();
                    }
                }
                finally
                {
                    outputStream.Dispose();
                }
            }
            catch (Exception e)
            {
                // Removes the partial output before the error is rethrown.
                File.Delete(signedFileName);
                throw e;
            }
        }

        /// <summary>
        /// This method will create an OpenPGP V3 signature on the data stored in the given file using the key
        /// for the given user Id inside the given keystore for signing. ASCII Armor can also be used.
        /// 
        /// V3 signatures don't support some features so that specific version should be used only
        /// when there is some client application that doesn't know how to verify signatures created by version 4 signing.
        /// 
        /// This method is supported ONLY when using the BouncyCastle implementation of the OpenPGP protocol.
        /// </summary>
        /// <param name="fileName">The name of the file (full path) that need to be signed</param>
        /// <param name="keyStore">The key store that will be used to look up the signing private key by the provided id</param>
        /// <param name="userId">The user id of the OpenPGP private key belonging to the key store that should be used</param>
        /// <param name="privateKeyPassword">The passphrase of the private key</param>
        /// <param name="signedFileName">The file (full path and name) in which the signed output will be writen.
        /// In case that file already exist it will be overwritten by the new data.
        /// </param>
        /// <param name="asciiArmor">Should the content be additionaly ascii armoured</param>
        public void SignFileV3(string fileName,
            KeyStore keyStore,
            string userId,
            string privateKeyPassword,
            string signedFileName,
            bool asciiArmor)
        {
            // Same pattern as the key id overload, with the key looked up by user id.
            try
            {
                Stream outputStream = File.Create(signedFileName);
                try
                {
                    Stream privateStream = createPrivateRingStream(keyStore, userId);
                    try
                    {
                        SignFileV3(
                                fileName,
                                privateStream,
                                privateKeyPassword,
                                outputStream,
                                asciiArmor);
                    }
                    finally
                    {
                        privateStream.Dispose();
                    }
                }
                finally
                {
                    outputStream.Dispose();
                }
            }
            catch (Exception e)
            {
                // Removes the partial output before the error is rethrown.
                File.Delete(signedFileName);
                throw e;
            }
        }

        /// <summary>
        /// This method creates detached signature which is signature that is stored outside of the normal
        /// OpenPGP data structure. Usually the detached signature is store in a separate file along the original file.
        /// 
        /// It is possible to add the ASCII Armor header which will allow you to read the signature easier.
        /// For example if detachedSignatureFileName is "mySig.sig" the file's content then will look like:
        /// -----BEGIN PGP SIGNATURE-----
        /// 
        /// //signature contents
        /// -----END PGP SIGNATURE-----
        /// 
        /// In this way you will know that the content of the file is a detached signature, in case ASCII Armor
        /// is not used you will have to keep track manualy what the nature of the content is.
        /// </summary>
        /// <param name="fileName">The name(full path)of the file whose signature will be created</param>
        /// <param name="privateKeyFileName">The name (full path) of the file that contains the signign key</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="detachedSignatureFileName">The name (full path) of the file the detached signature will be written in</param>
        /// <param name="asciiArmor">Should the content be additionaly ascii armoured</param>
        public void DetachedSignFile(string fileName,
                                     string privateKeyFileName,
                                     string privateKeyPassword,
                                     string detachedSignatureFileName,
                                     bool asciiArmor)
        {
            // Streams are nested so that each one is closed in reverse order of opening, even on
            // failure.
            try
            {
                Stream fileStream = File.OpenRead(fileName);
                try
                {
                    Stream privateKeyStream = File.OpenRead(privateKeyFileName);
                    try
                    {
                        // The signature file is created last, after the data and key files have
                        // opened. A missing input file therefore fails before any output exists.
                        // The catch below still deletes the output path.
                        Stream outStream = File.Create(detachedSignatureFileName);
                        try
                        {
                            DetachedSignStream(
                                                fileStream,
                                                privateKeyStream,
                                                privateKeyPassword,
                                                outStream,
                                                asciiArmor);
                        }
                        finally
                        {
                            outStream.Dispose();
                        }
                    }
                    finally
                    {
                        privateKeyStream.Dispose();
                    }

                }
                finally
                {
                    fileStream.Dispose();
                }


            }
            catch (Exception e)
            {
                File.Delete(detachedSignatureFileName);
                throw e;
            }
        }

        /// <summary>
        /// This method creates detached signature which is signature that is stored outside of the normal
        /// OpenPGP data structure. Usually the detached signature is store in a separate file along the original file.
        /// The signing key is taken from the KeyStore instance using the user id supplied.
        /// 
        /// It is possible to add the ASCII Armor header which will allow you to read the signature easier.
        /// For example if detachedSignatureFileName is "mySig.sig" the file's content then will look like:
        /// -----BEGIN PGP SIGNATURE-----
        /// 
        /// //signature contents
        /// -----END PGP SIGNATURE-----
        /// 
        /// In this way you will know that the content of the file is a detached signature, in case ASCII Armor
        /// is not used you will have to keep track manualy what the nature of the content is.
        /// </summary>
        /// <param name="fileName">The name(full path)of the file whose signature will be created</param>
        /// <param name="keyStore">The key store that will be used to look up the signing private key by the provided user ID</param>
        /// <param name="userId">User ID of the PGP key belonging to the keystore that should be used</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="detachedSignatureFileName">The name (full path) of the file the detached signature will be written in</param>
        /// <param name="asciiArmor">Should the content be additionaly ascii armoured</param>
        public void DetachedSignFile(string fileName,
                                     KeyStore keyStore,
                                     string userId,
                                     string privateKeyPassword,
                                     string detachedSignatureFileName,
                                     bool asciiArmor)
        {
            try
            {
                // Same nesting as the key file overload, with the key taken from the store by user
                // id.
                Stream fileStream = File.OpenRead(fileName);
                try
                {
                    Stream privateKeyStream = createPrivateRingStream(keyStore, userId);
                    try
                    {
                        Stream outStream = File.Create(detachedSignatureFileName);
                        try
                        {
                            DetachedSignStream(
                                                fileStream,
                                                privateKeyStream,
                                                privateKeyPassword,
                                                outStream,
                                                asciiArmor);
                        }
                        finally
                        {
                            outStream.Dispose();
                        }
                    }
                    finally
                    {
                        privateKeyStream.Dispose();
                    }

                }
                finally
                {
                    fileStream.Dispose();
                }


            }
            catch (Exception e)
            {
                File.Delete(detachedSignatureFileName);
                throw e;
            }
        }


        /// <summary>
        /// This method creates detached signature which is signature that is stored outside of the normal
        /// OpenPGP data structure. Usually the detached signature is store in a separate file along the original file.
        /// The signing key is taken from the KeyStore instance using the id supplied.
        /// 
        /// It is possible to add the ASCII Armor header which will allow you to read the signature easier.
        /// For example if detachedSignatureFileName is "mySig.sig" the file's content then will look like:
        /// -----BEGIN PGP SIGNATURE-----
        /// 
        /// //signature contents
        /// -----END PGP SIGNATURE-----
        /// 
        /// In this way you will know that the content of the file is a detached signature, in case ASCII Armor
        /// is not used you will have to keep track manualy what the nature of the content is.
        /// </summary>
        /// <param name="fileName">The name(full path)of the file whose signature will be created</param>
        /// <param name="keyStore">The key store that will be used to look up the signing private key by the provided id</param>
        /// <param name="keyId">The id of the OpenPGP private key belonging to the key store that should be used</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="detachedSignatureFileName">The name (full path) of the file the detached signature will be written in</param>
        /// <param name="asciiArmor">Should the content be additionaly ascii armoured</param>
        public void DetachedSignFile(string fileName,
                                     KeyStore keyStore,
                                     long keyId,
                                     string privateKeyPassword,
                                     string detachedSignatureFileName,
                                     bool asciiArmor)
        {
            try
            {
                // Same nesting, with the key taken from the store by key id.
                Stream fileStream = File.OpenRead(fileName);
                try
                {
                    Stream privateKeyStream = createPrivateRingStream(keyStore,keyId);
                    try
                    {
                        Stream outStream = File.Create(detachedSignatureFileName);
                        try
                        {
                            DetachedSignStream(
                                                fileStream,
                                                privateKeyStream,
                                                privateKeyPassword,
                                                outStream,
                                                asciiArmor);
                        }
                        finally
                        {
                            outStream.Dispose();
                        }
                    }
                    finally
                    {
                        privateKeyStream.Dispose();
                    }

                }
                finally
                {
                    fileStream.Dispose();
                }


            }
            catch (Exception e)
            {
                File.Delete(detachedSignatureFileName);
                throw e;
            }
        }



        /// <summary>
        /// This method creates detached signature which is signature that is stored outside of the normal
        /// OpenPGP data structure. The signing key is taken from the KeyStore instance using the user id supplied.
        /// </summary>
        /// <param name="fileStream">The stream that contains the data that will be signed</param>
        /// <param name="keyStore">The key store that will be used to look up the signing private key by the provided user ID</param>
        /// <param name="userId">User ID of the PGP key belonging to the keystore that should be used</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="outStream">The stream where the signature will be written into</param>
        /// <param name="asciiArmor">Should the content be additionaly ascii armoured</param>
        public void DetachedSignStream(Stream fileStream,
                                        KeyStore keyStore,
                                        string userId,
                                        string privateKeyPassword,
                                        Stream outStream,
                                        bool asciiArmor)
        {
            // The key is pulled from the store by user id. The caller keeps ownership of
            // fileStream and outStream.
            Stream privateKeyStream = createPrivateRingStream(keyStore, userId);
            DetachedSignStream(fileStream,
                                privateKeyStream,
                                privateKeyPassword,
                                outStream,
                                asciiArmor);
        }

        /// <summary>
        /// This method creates detached signature which is signature that is stored outside of the normal
        /// OpenPGP data structure. The signing key is taken from the KeyStore instance using the id supplied.
        /// </summary>
        /// <param name="fileStream">The stream that contains the data that will be signed</param>
        /// <param name="keyStore">The key store that will be used to look up the signing private key by the provided id</param>
        /// <param name="keyId">The id of the OpenPGP private key belonging to the key store that should be used</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="outStream">The stream where the signature will be written into</param>
        /// <param name="asciiArmor">Should the content be additionaly ascii armoured</param>
        public void DetachedSignStream(Stream fileStream,
                                        KeyStore keyStore,
                                        long keyId,
                                        string privateKeyPassword,
                                        Stream outStream,
                                        bool asciiArmor)
        {
            // The key is pulled from the store by key id. The caller keeps ownership of fileStream
            // and outStream.
            Stream privateKeyStream = createPrivateRingStream(keyStore, keyId);
            DetachedSignStream(fileStream,
                                privateKeyStream,
                                privateKeyPassword,
                                outStream,
                                asciiArmor);
        }

        /// <summary>
        /// This method creates detached signature which is signature that is stored outside of the normal
        /// OpenPGP data structure. Usually the detached signature is store in a separate file along the original file.
        /// </summary>
        /// <param name="dataStream">The data that will be signed.</param>
        /// <param name="privateKeyStream">The file that contains the signign key</param>
        /// <param name="privateKeyPassword">The password that protects the private key</param>
        /// <param name="outStream">The stream where the signature will be written into</param>
        /// <param name="asciiArmor">Should the content be additionaly ascii armoured</param>
        public void DetachedSignStream(Stream dataStream,
                                       Stream privateKeyStream,
                                       string privateKeyPassword,
                                       Stream outStream,
                                       bool asciiArmor)
        {
            // Kept only so the caller's stream is still reachable after outStream is replaced by
            // the armor wrapper.
            Stream originalOutStream = null; //the original OutputStream (this should be used for Ascii-armor)
            if (asciiArmor == true)
            {
                originalOutStream = outStream;
                // From here on, every write goes through the armor, so the signature comes out as
                // text.
                outStream = new ArmoredOutputStream(originalOutStream);
                SetAsciiVersionHeader(outStream);
            }

            PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
            PgpPrivateKey privateKey = BaseLib.ExtractPrivateKey(secretKey, privateKeyPassword);

            // Detached signatures are always produced with the V3 signature generator, whatever
            // the method name suggests.
            PgpV3SignatureGenerator sGen = new PgpV3SignatureGenerator(
                                                                       secretKey.PublicKey.Algorithm,
                                                                       ParseHashAlgorithm(hash.ToString())
                                                                      );

            // BinaryDocument means the bytes are hashed exactly as read, with no line-ending
            // normalisation. A verifier must feed the same bytes.
            sGen.InitSign(PgpSignature.BinaryDocument, privateKey);

            byte[] buff = new byte[1024 * 1024];
            int len = 0;
            // The data is hashed in 1MB chunks and never held whole in memory. An empty stream
            // still produces a signature over zero bytes.
            while ((len = dataStream.Read(buff, 0, buff.Length)) > 0)
            {
                sGen.Update(buff, 0, len);
            }

            // A detached signature holds only the signature packet. No literal data or compression
            // wraps it, so the signed data must be supplied again at verify time.
            sGen.Generate().Encode(outStream);

            // Flush before the armor is closed, so that all signature bytes precede the armor
            // trailer.
            outStream.Flush();

            if (asciiArmor == true)
            {
                // The armor must be closed to write its checksum and END line. Without it the
                // armored signature cannot be parsed. The caller's underlying stream stays the
                // caller's to dispose.
                BaseLib.CloseAsciiStream(outStream);
            }

        }

        /// <summary>
        /// Creates a detached signature for the given string.
        /// 
        /// You should supply an ASCII armored public key come with its .asc extension.
        /// </summary>
        /// <param name="stringToSign">The string for which the signature should be created</param>
        /// <param name="privateKeyStream">A stream with the private key which will be used for signing</param>
        /// <param name="privateKeyPassword">The password for the suppled private key</param>
        /// <returns>ASCII armored and detached signature as a string</returns>
        public string DetachedSignString(string stringToSign, Stream privateKeyStream, string privateKeyPassword)
        {
            // The string is signed as UTF-8 bytes. DetachedVerifyString encodes the message the
            // same way, so the two match. A verifier using another encoding gets a different hash
            // for any non-ASCII text.
            Stream dataStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(stringToSign));
            try
            {
                using (MemoryStream outStream = new MemoryStream())
                {
                    // Armor is always on here, because the result is returned as a string.
                    DetachedSignStream(dataStream, privateKeyStream,
                                        privateKeyPassword, outStream, true);
                    // Read the memory stream after DetachedSignStream has closed the armor, but
                    // before the using block disposes the stream.
                    return BaseLib.AsciiGetString(outStream);
                }
            }
            finally
            {
                dataStream.Dispose();
            }
        }

        /// <summary>
        /// Creates a detached signature for the given string using any valid and password-protected PGP key from the supplied KeyStore.
        /// 
        /// You should supply an ASCII armored public key come with its .asc extension.
        /// </summary>
        /// <param name="stringToSign">The string for which the signature should be created</param>
        /// <param name="keyStore">The key store that will be used to look up the signing private key by the provided user id</param>
        /// <param name="privateKeyUserId">User ID of the PGP key belonging to the keystore that should be used</param>
        /// <param name="privateKeyPassword">The password for the supplied private key</param>
        /// <returns>ASCII armored and detached signature as a string</returns>
        public string DetachedSignString(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword)
        {
            Stream dataStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(stringToSign));
            try
            {
                using (MemoryStream outStream = new MemoryStream())
                {
                    // The key ring stream built from the store is disposed here once signing ends.
                    using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId))
                    {
                        DetachedSignStream(dataStream, privateKeyStream,
                                        privateKeyPassword, outStream, true);
                        return BaseLib.AsciiGetString(outStream);
                    }
                }
            }
            finally
            {
                dataStream.Dispose();
            }
        }

        /// <summary>
        /// Creates a detached signature for the given string using the PGP key with the given key id.
        /// 
        /// You should supply an ASCII armored public key come with its .asc extension.
        /// </summary>
        /// <param name="stringToSign">The string for which the signature should be created</param>
        /// <param name="keyStore">The key store that will be used to look up the signing private key by the provided id</param>
        /// <param name="privateKeyId">The id of the OpenPGP private key belonging to the key store that should be used</param>
        /// <param name="privateKeyPassword">The password for the supplied private key</param>
        /// <returns>ASCII armored and detached signature as a string</returns>
        public string DetachedSignString(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword)
        {
            Stream dataStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(stringToSign));
            try
            {
                using (MemoryStream outStream = new MemoryStream())
                {
                    // The key is looked up by id. Otherwise this is identical to the user id
                    // overload.
                    using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId))
                    {
                        DetachedSignStream(dataStream, privateKeyStream,
                                        privateKeyPassword, outStream, true);
                        return BaseLib.AsciiGetString(outStream);
                    }
                }
            }
            finally
            {
                dataStream.Dispose();
            }
        }

        /// <summary>
        /// Verifies a detached signature to a message
        /// 
        /// You should supply an ASCII armored public key with its .asc extension.
        /// </summary>
        /// <param name="messageText">The signed message</param>
        /// <param name="detachedSignature">The signature</param>
        /// <param name="publicKeyStream">The public key</param>
        /// <returns>TRUE if the signature is authentic and un-tampered. FALSE if the signature is NOT authentic</returns>
        public bool DetachedVerifyString(string messageText, string detachedSignature, Stream publicKeyStream)
        {
            // The signature text is turned into bytes as ASCII, because armor is plain ASCII. The
            // message is turned into UTF-8 to match how DetachedSignString hashed it.
            Stream detachedSignatureStream = new MemoryStream(BaseLib.AsciiGetBytes(detachedSignature));
            Stream dataStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(messageText));

            // The signature is checked against the message bytes built just above.
            return DetachedVerifyStream(dataStream, detachedSignatureStream,
                        publicKeyStream);
        }

        /// <summary>
        /// Verifies a detached signature to a message using a valid public PGP key from the supplied KeyStore.
        /// 
        /// You should supply an ASCII armored public key with its .asc extension.
        /// </summary>
        /// <param name="messageText">The signed message</param>
        /// <param name="detachedSignature">The signature</param>
        /// <param name="keyStore">The key store that will be used to look up the verification public key by the sender's email address</param>
        /// <returns>TRUE if the signature is authentic and un-tampered. FALSE if the signature is NOT authentic</returns>
        public bool DetachedVerifyString(string messageText, string detachedSignature, KeyStore keyStore)
        {
            // Same encodings as the stream-key overload: ASCII for the armored signature, UTF-8
            // for the message.
            Stream detachedSignatureStream = new MemoryStream(BaseLib.AsciiGetBytes(detachedSignature));
            Stream dataStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(messageText));

            return DetachedVerifyStream(dataStream, detachedSignatureStream,
                    keyStore);
        }

        /// <summary>
        /// Verifies a detached signature over a file.
        /// 
        /// You should supply an ASCII armored public key with its .asc extension.
        /// </summary>
        /// <param name="dataFileName">The name of the file which contains the data which the signature is over</param>
        /// <param name="detachedSignatureFileName">The name of the file which contains the detached signature</param>
        /// <param name="publicKeyFileName">The name of the file which contains the public key which should be used to verify the detached signature</param>
        /// <returns>TRUE if the signature is authentic and un-tampered. FALSE if the signature is NOT authentic</returns>
        public bool DetachedVerifyFile(string dataFileName, string detachedSignatureFileName, string publicKeyFileName)
        {
            // All three files are opened for reading only, and they are closed when verification
            // returns or throws.
            using (Stream dataFileStream = File.OpenRead(dataFileName))
            {
                using (Stream detachedSignatureStream = File.OpenRead(detachedSignatureFileName))
                {
                    using (Stream publicKeyStream = File.OpenRead(publicKeyFileName))
                    {
                        return DetachedVerifyStream(dataFileStream, detachedSignatureStream, publicKeyStream);
                    }
                }
            }
        }

        /// <summary>
        /// Verifies a detached signature over a file using a valid public PGP key from the supplied KeyStore.
        /// 
        /// You should supply an ASCII armored public key with its .asc extension.
        /// </summary>
        /// <param name="dataFileName">The name of the file which contains the data which the signature is over</param>
        /// <param name="detachedSignatureFileName">The name of the file which contains the detached signature</param>
        /// <param name="keyStore">The key store that will be used to look up key by the sender's email address</param>
        /// <returns>TRUE if the signature is authentic and un-tampered. FALSE if the signature is NOT authentic</returns>
        public bool DetachedVerifyFile(string dataFileName, string detachedSignatureFileName, KeyStore keyStore)
        {
            // The key store takes the place of a public key file. Only the data and signature
            // files are opened here.
            using (Stream dataFileStream = File.OpenRead(dataFileName))
            {
                using (Stream detachedSignatureStream = File.OpenRead(detachedSignatureFileName))
                {
                    return DetachedVerifyStream(dataFileStream, detachedSignatureStream, keyStore);
                }
            }
        }

        /// <summary>
        /// Verifies a detached signature over a file.
        /// 
        /// You should supply an ASCII armored public key with its .asc extension.
        /// </summary>
        /// <param name="dataFileStream">A file stream to the file which contains the data which the signature is over</param>
        /// <param name="detachedSignatureStream">A file stream to the file which contains the detached signature</param>
        /// <param name="publicKeyStream">A file stream which contains the public key which should be used to verify the detached signature</param>
        /// <returns>TRUE if the signature is authentic and un-tampered. FALSE if the signature is NOT authentic</returns>
        public bool DetachedVerifyStream(Stream dataFileStream, Stream detachedSignatureStream, Stream publicKeyStream)
        {
            // The decoder stream accepts both ASCII armored and binary signatures, so callers do
            // not have to say which one they supply.
            Stream inputStream = PgpUtilities.GetDecoderStream(detachedSignatureStream);
            PgpObjectFactory factory = new PgpObjectFactory(inputStream);
            object obj = null;

            // Only an IOException is turned into NonPGPDataException. Other parse failures pass
            // through unchanged.
            try
            {
                obj = factory.NextPgpObject();
            }
            catch (IOException ios)
            {
                throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ios);
            }

            // Only a signature list, which is what a detached signature parses to, is accepted.
            // Any other packet, such as a full signed message, throws with that object's text in
            // the message.
            if (obj is PgpSignatureList)
            {
                PgpSignatureList signatureList = (PgpSignatureList)obj;
                PgpSignature signature = null;
                PgpPublicKey publicKey = null;

                // Take the first signature in the list whose key id resolves to a public key. If
                // no signature's key is found, the method returns false instead of throwing, so a
                // missing key and a bad signature look the same to the caller.
                for (int i = 0; i < signatureList.Count; i++)
                {
                    signature = signatureList[i];

                    // The key lookup is repeated for every signature in the list, and each lookup
                    // is handed the same publicKeyStream.
                    publicKey = ReadPublicVerificationKey(publicKeyStream, signature.KeyId);
                    if (publicKey != null)
                    {
                        break; //found needed key!
                    }
                }


                // A null key here means no signature in the list matched a known key.
                if (publicKey == null)
                {
                    return false;
                }
                else
                {
                    // Only the signature whose key was found is verified. Any other signatures in
                    // the list are ignored.
                    signature.InitVerify(publicKey);

                    byte[] buff = new byte[1024 * 1024];
                    int len = 0;

                    // The data is read only after a key is found, and only once, starting from the
                    // stream's current position. A caller that reuses the stream must rewind it
                    // first.
                    while ((len = dataFileStream.Read(buff, 0, buff.Length)) > 0)
                    {
                        signature.Update(buff, 0, len);
                    }


                    // Verify compares the hash of the bytes fed above with the signature. One
                    // changed byte in the data makes this false.
                    if (signature.Verify())
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }

                }
            }
            else
            {
                // When the stream holds no packet at all, obj is null and the message ends with an
                // empty value.
                throw new PGPException("Unknown message format: " + obj);
            }
        }

        /// <summary>
        /// Verifies a detached signature over a file using a valid public PGP key from the supplied KeyStore.
        /// 
        /// You should supply an ASCII armored public key with its .asc extension.
        /// </summary>
        /// <param name="dataFileStream">A file stream to the file which contains the data which the signature is over</param>
        /// <param name="detachedSignatureStream">A file stream to the file which contains the detached signature</param>
        /// <param name="keyStore">The key store that will be used to look up key by the sender's email address</param>
        /// <returns>TRUE if the signature is authentic and un-tampered. FALSE if the signature is NOT authentic</returns>
        public bool DetachedVerifyStream(Stream dataFileStream, Stream detachedSignatureStream, KeyStore keyStore)
        {
            Stream inputStream = PgpUtilities.GetDecoderStream(detachedSignatureStream);
            PgpObjectFactory factory = new PgpObjectFactory(inputStream);
            object obj = null;

            try
            {
                obj = factory.NextPgpObject();
            }
            catch (IOException ios)
            {
                throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ios);
            }

            // Same rules as the stream-key overload. The only difference is that keys are looked
            // up in the key store by key id, not by the sender's email as the doc text says.
            if (obj is PgpSignatureList)
            {
                PgpSignatureList signatureList = (PgpSignatureList)obj;
                PgpSignature signature = null;
                PgpPublicKey publicKey = null;

                for (int i = 0; i < signatureList.Count; i++)
                {
                    signature = signatureList[i];

                    // A signature whose key id is not in the store is skipped, and the next one is
                    // tried.
                    publicKey = ReadPublicVerificationKey(keyStore,signature.KeyId);
                    if (publicKey != null)
                    {
                        break; //found needed key!
                    }
                }


                if (publicKey == null)
                {
                    return false;
                }
                else
                {
                    signature.InitVerify(publicKey);

                    byte[] buff = new byte[1024 * 1024];
                    int len = 0;

                    // The data is read once, from the current position, after the key is chosen.
                    while ((len = dataFileStream.Read(buff, 0, buff.Length)) > 0)
                    {
                        signature.Update(buff, 0, len);
                    }


                    if (signature.Verify())
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }

                }
            }
            else
            {
                throw new PGPException("Unknown message format: " + obj);
            }
        }

        #endregion


    }
}

using System;
using System.Text;
using System.IO;

using CalvoRia.BC;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace CalvoRia.Pgp
{
    public partial class PGPLib
    {
        
        #region SIGNING

        #region old V4 signing code (used PgpPrivateKey instead of PgpSecretKey)

        /**
        * Sign a file with a private key, and write the file to the output stream.
        * If the signing key has an associated passphrase, it should be provided as an argument
        **/
        public void SignFile(string fileName, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // we need to be able to check which kind of key we've been supplied (version 3 or version 4)
            // we use the parsed PgpSecretKey for this
            PgpSecretKey key = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

            // Only a key whose public part reports version 3 takes the V3 path. A missing public
            // part falls through to V4 signing.
            bool v3Key = (key.PublicKey != null) && (key.PublicKey.Version == 3);
            if (v3Key)
            {
                // sign with a version 3 key
                using (Stream sigKeyStream = new MemoryStream(key.GetEncoded()))
                {
                    // the key was extracted while reading it, so we recreate it in stream
                    SignFileV3(fileName, sigKeyStream, privateKeyPassword, outStream, asciiArmor);
                }

                // The V3 path has already written the complete output, so nothing more may be
                // written to outStream.
                return;
            }
            else
            {
                // sign with a V4 key 
                using (Stream fsInput = File.OpenRead(fileName))
                {
                    // ReadSigningSecretKey has already consumed the caller's key stream, so the
                    // parsed key is re-encoded into a fresh stream for the overload that reads it
                    // again.
                    using (Stream sigKeyStream = new MemoryStream(key.GetEncoded()))
                    {
                        // the key was extracted while reading it, let's recreate it in stream
                        SignStream(fsInput, new FileInfo(fileName).Name, sigKeyStream, privateKeyPassword, outStream, asciiArmor);
                    }
                }
            }
        }

        public void SignStream(Stream dataStream, string internalFileName, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // A null or empty name becomes CONSOLE. The literal packet always carries some file
            // name.
            if (internalFileName == null || string.Empty.Equals(internalFileName))
            {
                internalFileName = CONSOLE;
            }

            // we need to be able to check which kind of key we've been supplied (version 3 or version 4)
            // we use the parsed PgpSecretKey for this
            PgpSecretKey key = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
            // This uses the same version test as SignFile, so a stream passed in directly still
            // routes version 3 keys to SignStreamV3.
            bool v3Key = (key.PublicKey != null) && (key.PublicKey.Version == 3);
            if (v3Key)
            {
                // create a V3 signature with this method
                SignStreamV3(dataStream, internalFileName, new MemoryStream(key.GetEncoded()), privateKeyPassword, outStream, asciiArmor);
                // SignStreamV3 handles armoring itself. Returning here keeps this method from
                // wrapping the output a second time.
                return;
            }
            
            // The caller's stream is kept. All packets below go through the armor wrapper, which
            // is finished at the end of the method.
            Stream originalOutputStream = null;
            if (asciiArmor)
            {
                originalOutputStream = outStream;
                outStream = new ArmoredOutputStream(originalOutputStream);
                SetAsciiVersionHeader(outStream);
            }

            // Extract the private key
            PgpPrivateKey pgpPrivKey = BaseLib.ExtractPrivateKey(key, privateKeyPassword);

            // Create a signature generator on the signer's keys, with hash
            PgpSignatureGenerator signatureGenerator = new PgpSignatureGenerator(key.PublicKey.Algorithm, ParseHashAlgorithm(hash.ToString()));
            // BinaryDocument hashes the bytes exactly as read, with no line-ending
            // canonicalization. Text files therefore verify only byte for byte.
            signatureGenerator.InitSign(PgpSignature.BinaryDocument, pgpPrivKey);

            // write out signerUserId as a subpacket
            foreach (string userId in key.PublicKey.GetUserIds())
            {
                // A fresh subpacket generator is used per user id. Each call replaces the hashed
                // subpackets already set on the signature generator.
                PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
                spGen.SetSignerUserId(false, userId);
                signatureGenerator.SetHashedSubpackets(spGen.Generate());
            }

            // create the compressed stream
            CompressionAlgorithmTag algo = PreferredCompression(key.PublicKey);
            PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(algo);
            Stream cos = null;
            // With no compression, packets go straight to the (possibly armored) output, and the
            // compressed data generator is never opened.
            if (algo.Equals(CompressionAlgorithmTag.Uncompressed))
            {
                cos = new BcpgOutputStream(outStream);
            }
            else
            {
                cos = new BcpgOutputStream(compressedDataGenerator.Open(outStream));
            }

            // Packet order is fixed: one-pass header, literal data, signature. The one-pass packet
            // lets a reader hash the data as it streams and check the trailing signature without
            // buffering.
            using (cos)
            {
                // step 1 write one pass version
                signatureGenerator.GenerateOnePassVersion(false).Encode(cos);

                // step 2 write compressed data (of the message)
                PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();
                // The 1 MiB buffer makes the literal packet use partial-length chunks, so the
                // total size does not need to be known in advance. The timestamp is UTC.
                using(Stream literalOut = literalDataGenerator.Open(cos, this.GetContentType(), internalFileName, DateTime.UtcNow, new byte[1048576])) 
                {
                   
                   byte[] buffer = new byte[1048576];
                   int n;
                   // Each chunk goes both into the literal packet and into the hash, so the
                   // signature covers exactly the data bytes that were stored.
                   while ((n = dataStream.Read(buffer, 0, buffer.Length)) > 0)
                      {
                           literalOut.Write(buffer, 0, n);
                           // update one-pass signature
                           signatureGenerator.Update(buffer, 0, n);
                      }
                }

                // step 3 write signature packet
                signatureGenerator.Generate().Encode(cos);

                // Closing the compressed generator finishes the compressed packet. This must
                // happen before the armor is closed, or the armored output would be truncated.
                compressedDataGenerator.Close();
            }

            if (asciiArmor)
            {
                // Closing the armor writes its checksum and footer. Without it, an armored result
                // cannot be parsed.
                BaseLib.CloseAsciiStream(outStream);
            }
        }

        /**
        * Creates a signature with a private key taken from a key ring
        * @param dataStream a stream with the message which need to be signed
        * @param internalFileName the file name to be specified in the internal project of the signed message regularly used by PGP 
        * @param keyStore the key store containing the private key with wich to sign
        * @param privateKeyUserId the user id of the key to be used from the key store
        * @param privateKeyPassword the password to unlock the private key (may be null for a unprotected private key)
        * @param is used when asciiArmor = false the signing is performed directly on the stream and we retrieve the signed message through this stream
        * @param asciiArmor http://www.gnupg.org/gph/en/manual/x135.html
        * **/
        public void SignStream(Stream dataStream, string internalFileName, KeyStore keyStore, string privateKeyUserId,string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // The key-store overloads extract the chosen key as a stream and sign exactly as the
            // stream overload does, including the V3 redirect.
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId);
            SignStream(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        /**
         * Creates a signature with a private key taken from a key ring
         * @see SignStream(Stream dataStream, Stream outStream, string internalFileName, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, bool asciiArmor) 
         */
        public void SignStream(Stream dataStream, string internalFileName, KeyStore keyStore, Int64 privateKeyId, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId);
            SignStream(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        #endregion

        #region New Signing
        /**
        * Creates a signature of the data from a message stream using the supplied private key.
        */
        public void SignStreamV3(Stream dataStream, string internalFileName, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // As in SignStream, a missing name is replaced with CONSOLE for the literal packet.
            if (internalFileName == null || string.Empty.Equals(internalFileName))
            {
                internalFileName = CONSOLE;
            }

            // Armoring is set up before any packet is written, so every packet below ends up
            // inside the armor.
            Stream originalOutputStream = null;
            if (asciiArmor)
            {
                originalOutputStream = outStream;
                outStream = new ArmoredOutputStream(originalOutputStream);
                SetAsciiVersionHeader(outStream);
            }

            // step 1 - we don't read the private key, we only access to check it's version, and to sign with it - using the API is more convinient!
            PgpSecretKey key = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

            // Extract the private key
            PgpPrivateKey pgpPrivKey = BaseLib.ExtractPrivateKey(key, privateKeyPassword);

            // step 2 - create a signature generator on the signer's keys, with hash
            PgpSignatureGenerator signatureGenerator = new PgpSignatureGenerator(key.PublicKey.Algorithm, ParseHashAlgorithm(hash.ToString()));
            // BinaryDocument signature: the data is hashed byte for byte.
            signatureGenerator.InitSign(PgpSignature.BinaryDocument, pgpPrivKey);

            // write out signerUserId as a subpacket
            foreach (string userId in key.PublicKey.GetUserIds())
            {
                PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
                spGen.SetSignerUserId(false, userId);
                signatureGenerator.SetHashedSubpackets(spGen.Generate());
            }

            // create the compressed stream
            CompressionAlgorithmTag algo = PreferredCompression(key.PublicKey);
            PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(algo);
            Stream cos = null;
            // As in SignStream, uncompressed output skips the compressed data generator.
            if (algo.Equals(CompressionAlgorithmTag.Uncompressed))
            {
                cos = new BcpgOutputStream(outStream);
            }
            else
            {
                cos = new BcpgOutputStream(compressedDataGenerator.Open(outStream));
            }

            //step 3 - calculate signature for the whole message data
            int c;
            // The whole message is held in memory. The signature must be generated and written
            // before the data, so memory use grows with the input size.
            MemoryStream dataBuffer = new MemoryStream();
            while ((c = dataStream.ReadByte()) >= 0)
            {
                dataBuffer.WriteByte((byte)c);
                // Every byte is both buffered and hashed, so the buffered data matches what was
                // signed.
                signatureGenerator.Update((byte)c);
            }

            // step 4 - generate signature and write signature packet
            signatureGenerator.Generate().Encode(cos);

            // step 5 - write out the signed message data
            PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();
            // The literal timestamp is UTC, and the 1 MiB buffer gives partial-length literal
            // packets.
            using (Stream literalOut = literalDataGenerator.Open(cos, this.GetContentType(), internalFileName, DateTime.UtcNow, new byte[1048576]))
            {
                BaseLib.WriteLiteralData(literalOut, dataBuffer);
            }

            // The compressed packet is finished before the armor is closed, keeping the armored
            // checksum over complete data.
            compressedDataGenerator.Close();
            if (asciiArmor)
            {
                BaseLib.CloseAsciiStream(outStream);
            }
        }


        /**
         * Creates a signature of the data from a message stream using the private key found in the key store.
         */
        public void SignStreamV3(Stream dataStream, string internalFileName, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // This resolves the key from the store by user id, then signs in the buffered V3
            // layout.
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId);
            SignStreamV3(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        /// <summary>
        /// Creates a signature of the data from a message stream using the private key found in the key store.
        /// </summary>
        /// <param name="dataStream">a stream with the message which need to be signed</param>
        /// <param name="internalFileName">the file name to be specified in the internal project of the signed message regularly used by PGP</param>
        /// <param name="keyStore">the key ring from where to take the private key used in the signing process</param>
        /// <param name="privateKeyId">the id of the private key from the key store used for signing</param>
        /// <param name="privateKeyPassword">the password for the private key</param>
        /// <param name="outStream">the stream where the signed content will be written</param>
        /// <param name="asciiArmor">specifies if the signing should be passed over an <see cref="ArmoredOutputStream"/> for easy ASCII transport</param>
        /// <exception cref="PGPException">is thrown when any of the following conditions occurs:
        /// <para>PRIVATE_KEY_NOT_FOUND - the file does not contain a private keys that satisfies the criteria imposed</para>
        /// <para>INVALID_KEY_PASSWORD - the password of the supplied key is wrong</para>
        /// </exception>
        /// <exception cref="Exception">any I/O exception that occurs during preparing, reading or writing the supplied streams</exception>
        public void SignStreamV3(Stream dataStream, string internalFileName, KeyStore keyStore, Int64 privateKeyId, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // This resolves the key from the store by key id, then signs in the buffered V3
            // layout.
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId);
            SignStreamV3(dataStream, internalFileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        /**
        * Create a signature of the data from the inFile using
        * the private key supplied and write the signed file to the outFile
        *  
        * @see SignStreamV3(Stream dataStream, string internalFileName, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor)
        **/
        public void SignFileV3(string fileName, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // The literal packet records only the file's name without its directory. The file
            // stream is closed after signing, but the key stream and output stream stay open.
            using (Stream fsFileStream = File.OpenRead(fileName))
            {
                SignStreamV3(fsFileStream, new FileInfo(fileName).Name,
                             privateKeyStream, privateKeyPassword, outStream, asciiArmor);
            }
        }
        #endregion

        /**
        * Sign a string with a private key using OpenPGP
        * and return a signed string {@link: http://en.wikipedia.org/wiki/Pretty_Good_Privacy}
        * 
        * @param stringToSign the string which need to be signed
        * @param privateKeyStream a stream contains a private key which can be used for signing the string
        * @param privateKeyPassword the password for the private key used to sign the message
        * 
        **/
        public string SignString(string stringToSign, Stream privateKeyStream, string privateKeyPassword)
        {
            //Read the signing key
            PgpSecretKey key = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

            //Extract the private key
            PgpPrivateKey pgpPrivKey = BaseLib.ExtractPrivateKey(key, privateKeyPassword);

            //Create the signature generator for our signing algorithm and our hash algorithm.
            PgpSignatureGenerator signatureGenerator = new PgpSignatureGenerator(key.PublicKey.Algorithm, ParseHashAlgorithm(hash.ToString()));

            //Initialize the signature generator to engage the PgpSignature.BinaryDocument
            signatureGenerator.InitSign(PgpSignature.BinaryDocument, pgpPrivKey);

            //Declare the first part of the signature.
            foreach (string userId in key.PublicKey.GetUserIds())
            {
                // Each user id replaces the hashed subpackets set in the previous pass.
                PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
                spGen.SetSignerUserId(false, userId);
                signatureGenerator.SetHashedSubpackets(spGen.Generate());
            }

            //Create the second part of the signature, the compression method
            CompressionAlgorithmTag algo = PreferredCompression(key.PublicKey);
            PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(algo);

            // The result is always ASCII-armored into memory. There is no binary option for string
            // signing.
            MemoryStream bOut = new MemoryStream();
            using (ArmoredOutputStream aOut = new ArmoredOutputStream(bOut))
            {
                SetAsciiVersionHeader(aOut);

                Stream cos = null;

                // Without compression, packets go straight into the armor.
                if (algo.Equals(CompressionAlgorithmTag.Uncompressed))
                {
                    cos = new BcpgOutputStream(aOut);
                }
                else
                {
                    cos = new BcpgOutputStream(compressedDataGenerator.Open(aOut));
                }

                // This uses the same one-pass, literal, signature order as SignStream, so readers
                // can verify while streaming.
                signatureGenerator.GenerateOnePassVersion(false).Encode(cos);

                //Build the actual PGP data signature
                PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();

                // The literal packet is marked as Text with the fixed name "text.txt" and a local
                // timestamp. The declared length is taken from the string's UTF-8 byte count.
                using( Stream pOut =  lData.Open( cos, PgpLiteralData.Text, "text.txt", System.Text.Encoding.UTF8.GetByteCount(stringToSign), DateTime.Now ))
                {
                    // The string is signed as its UTF-8 bytes. Verifiers must use the same
                    // encoding to get a match.
                    using (Stream testIn = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(stringToSign)))
                    {
                        byte[] buffer = new byte[1048576];
                        int ch;
                        while ((ch = testIn.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            pOut.Write(buffer, 0, ch);
                            signatureGenerator.Update(buffer, 0, ch);
                        }
                    }
                }

                signatureGenerator.Generate().Encode(cos);

                // The literal generator and the compressed generator are closed in that order,
                // before the armor is disposed.
                lData.Close();
                compressedDataGenerator.Close();
            }

            // This reads the buffer after the using block has disposed the armor, so the armored
            // footer is already present.
            return BaseLib.AsciiGetString(bOut);
        }

        /**
         * Sign a string and return the ASCII armored signed message.
         * 
         * @param stringToSign the string to sign.
         * @param privateKeyStream a stream to a private key to sign the string
         * @param privateKeyPassword the password for the private key
         */
        public string SignStringV3(string stringToSign, Stream privateKeyStream, string privateKeyPassword)
        {
            // The whole armored result is built in memory and returned as text.
            MemoryStream bOut = new MemoryStream();
            using (Stream inStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(stringToSign)))
            {
                using (ArmoredOutputStream aOut = new ArmoredOutputStream(bOut))
                {
                    SetAsciiVersionHeader(aOut);

                    // step 1 - we don't read the private key, we only access to check it's version, and to sign with it - using the API is more convinient!
                    PgpSecretKey key = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

                    // Extract the private key
                    PgpPrivateKey pgpPrivKey = BaseLib.ExtractPrivateKey(key, privateKeyPassword);

                    // step 2 - create a signature generator on the signer's keys, with hash
                    PgpSignatureGenerator signatureGenerator = new PgpSignatureGenerator(key.PublicKey.Algorithm, ParseHashAlgorithm(hash.ToString()));
                    signatureGenerator.InitSign(PgpSignature.BinaryDocument, pgpPrivKey);

                    // write out signerUserId as a subpacket
                    foreach (string userId in key.PublicKey.GetUserIds())
                    {
                        PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
                        spGen.SetSignerUserId(false, userId);
                        signatureGenerator.SetHashedSubpackets(spGen.Generate());
                    }

                    // create the compressed stream
                    CompressionAlgorithmTag algo = PreferredCompression(key.PublicKey);
                    PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(algo);

                    // This path always opens the compressed data generator, even when the
                    // preferred algorithm is Uncompressed.
                    BcpgOutputStream bOutStream = new BcpgOutputStream(compressedDataGenerator.Open(aOut));

                    //step 3 - calculate signature for the whole message data
                    MemoryStream dataBuffer = new MemoryStream();
                    // The whole string is buffered because, in this layout, the signature is
                    // written before the literal data.
                    byte[] buffer = new byte[1048576];
                    int c;
                    while ((c = inStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        dataBuffer.Write(buffer, 0, c);
                        signatureGenerator.Update(buffer, 0, c);
                    }

                    // step 4 - generate signature and write signature packet
                    signatureGenerator.Generate().Encode(bOutStream);


                    // step 5 - write out the signed message data
                    PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();
                    // dataBuffer.Position equals the number of UTF-8 bytes written so far, and it
                    // is used as the literal length. For example, "héllo" gives 6, since é takes
                    // two bytes.
                    Stream literalOut = literalDataGenerator.Open(bOutStream, PgpLiteralData.Text, "text.txt", dataBuffer.Position, DateTime.UtcNow);
                    BaseLib.WriteLiteralData(literalOut, dataBuffer);
                    // The literal generator is closed before the compressed generator, and both
                    // close before the armor is disposed at the end of the using block.
                    literalDataGenerator.Close();
                    compressedDataGenerator.Close();
                }
            }            
            // The armor has been disposed by this point, so the returned text includes its footer.
            return BaseLib.AsciiGetString(bOut);
        }


        /**
         * Sign a string with a private key using OpenPGP and return a signed string
         * {@link: http://en.wikipedia.org/wiki/Pretty_Good_Privacy}
         * 
         * @param stringToSign the string which need to be signed
         * @param privateKey a stream which contains a private key which can be used to sign the string
         *                   or a path to a file containing the private key
         * @param privateKeyPassword password for the private key
         * **/
        public string SignStringV3(string stringToSign, string privateKey, string privateKeyPassword)
        {
            // deciding whether the second argument contains the key itself or a path to the key
            if(File.Exists(privateKey))
            {
              // it's a file path
              using (Stream privateKeyStream = File.OpenRead(privateKey))
              {
                  // An existing file path takes priority. Key text that happens to match an
                  // existing path is read as a file.
                  return SignStringV3(stringToSign, privateKeyStream, privateKeyPassword);
              }
            }
            else
            {
              // Anything else is taken to be the key itself, usually armored text, and converted
              // to bytes.
              using (Stream privateKeyStream = new MemoryStream(BaseLib.AsciiGetBytes(privateKey)))
              {
                  return SignStringV3(stringToSign, privateKeyStream, privateKeyPassword);
              }
            }
        }


        /**
        * Sign a string with a private key using OpenPGP and return a signed string
        * {@link: http://en.wikipedia.org/wiki/Pretty_Good_Privacy}
        * 
        * @param message the string which need to be signed
        * @param privateKey a stream which contains a private key which can be used to sign the string
        *                   or a path to a file contains the private key
        * @param privateKeyPassword password for the private key
        * **/
        public string SignString(string message, string privateKey, string privateKeyPassword)
        {
            // This applies the same path-or-key-text rule as SignStringV3, but it signs with the
            // one-pass layout.
            if(File.Exists(privateKey))
            { 
              // it's a file path
              return this.SignString(message, new FileInfo(privateKey), privateKeyPassword);
            }
            using(Stream privateKeyStream = new MemoryStream(BaseLib.AsciiGetBytes(privateKey)))
            {
                return this.SignString(message, privateKeyStream, privateKeyPassword);
            }
        }

        /**
        * Sign a string with a private key using OpenPGP and return a signed string
        * {@link: http://en.wikipedia.org/wiki/Pretty_Good_Privacy}
        * 
        * 
        * @param stringToSign the string thich need to be signed
        * @param privateKeyFile private file which can be used to sign the string
        * @param privateKeyPassword password for the private key
        * **/
        public string SignString(string stringToSign, FileInfo privateKeyFile, string privateKeyPassword)
        {
            // The key file is opened only for the duration of signing and closed afterwards.
            using (Stream privateKeyStream = privateKeyFile.OpenRead())
            {
                return this.SignString(stringToSign, privateKeyStream, privateKeyPassword);
            }
        }

        /**
        * Sign a string with a private key using OpenPGP and return a signed string
        * {@link: http://en.wikipedia.org/wiki/Pretty_Good_Privacy}
        * 
        * @param stringToSign the string which need to be signed
        * @param keyStore the key store containing the private key with which to sign
        * @param privateKeyUserId the userid of the key which is to be used for signing
        * @param privateKeyPassword password for the private key
        * **/
        public string SignString(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword)
        {
            // The key stream taken from the store is signed with the one-pass SignString.
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId);
            return (this.SignString(stringToSign, privateKeyStream, privateKeyPassword));
        }

        /**
         * Sign a string with a private key using OpenPGP and return a signed string
         * {@link: http://en.wikipedia.org/wiki/Pretty_Good_Privacy}
         * @see SignString(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword)
         */
        public string SignString(string stringToSign, KeyStore keyStore, Int64 privateKeyId, string privateKeyPassword)
        {
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId);
            return (this.SignString(stringToSign, privateKeyStream, privateKeyPassword));
        }

        /// <summary>
        /// Sign a string with a private key taken from a key ring and return a signed string.
        /// </summary>
        /// <param name="stringToSign">the string to be signed</param>
        /// <param name="keyStore">a key ring with the private key</param>
        /// <param name="privateKeyId">the id of the private key to be used from the ring</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <returns>the signature in ASCII armored format</returns>
        /// <exception cref="PGPException">when the password of the key is not correct</exception>
        /// <exception cref="Exception">any I/O exception that occurs during preparing, reading or writing the supplied streams</exception>
        public string SignStringV3(string stringToSign, KeyStore keyStore, Int64 privateKeyId, string privateKeyPassword)
        {
            // The key stream taken from the store is signed with the buffered V3 SignStringV3.
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId);
            return (this.SignStringV3(stringToSign, privateKeyStream, privateKeyPassword));
        }

        /// <summary>
        /// Sign a string with a private key taken from a key ring and return a signed string.
        /// </summary>
        /// <param name="stringToSign">the string to be signed</param>
        /// <param name="keyStore">a key ring with the private key</param>
        /// <param name="privateKeyUserId">the user id of the private key to be used from the ring</param>
        /// <param name="privateKeyPassword">the password of the private key</param>
        /// <returns>the signature in ASCII armored format</returns>
        /// <exception cref="PGPException">when the password of the key is not correct</exception>
        /// <exception cref="Exception">any I/O exception that occurs during preparing, reading or writing the supplied streams</exception>
        public string SignStringV3(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword)
        {
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId);
            return (this.SignStringV3(stringToSign, privateKeyStream, privateKeyPassword));
        }

        /**
         * Sign a file with a private key using an armored signed file.

         * @see SignStream(Stream dataStream, Stream outStream, string internalFileName, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, bool asciiArmor)
         **/

        public void SignFile(string fileName, KeyStore keyStore, string userId, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            // File.Create truncates any existing output first. On failure, the partly written file
            // is deleted and the exception is passed on.
            try
            {
                using (Stream outStream = File.Create(signedFileName))
                {
                    using (Stream privateKeyStream = createPrivateRingStream(keyStore, userId))
                    {
                        SignFile(fileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
                    }
                }
            }
            catch (Exception e)
            {
                // The output stream is closed by using before this runs, so the delete can
                // succeed.
                File.Delete(signedFileName);
                throw e;
            }
        }


        /**
        * Sign a file with a private key using an armored signed file
        * @see SignStream(Stream dataStream, Stream outStream, string internalFileName, KeyStore keyStore, Int64 privateKeyId, string privateKeyPassword, bool asciiArmor)
        **/
        public void SignFile(string fileName, KeyStore keyStore, Int64 keyId, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            // This follows the same cleanup rule as the user-id overload: any failure removes the
            // partly written signed file.
            try
            {
                using (Stream outStream = File.Create(signedFileName))
                {
                    using (Stream privateKeyStream = createPrivateRingStream(keyStore, keyId))
                    {
                        SignFile(fileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
                    }
                }
            }
            catch (Exception e)
            {
                File.Delete(signedFileName);
                throw e;
            }
        }

        /*
         * Create a signature of the file using a keystore.
         */
        public void SignFileV3(string fileName, KeyStore keyStore, Int64 keyId, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            // On failure, the partial output of V3 signing is deleted before the exception is
            // passed on.
            try
            {
                using (Stream outStream = File.Create(signedFileName))
                {
                    using (Stream privateKeyStream = createPrivateRingStream(keyStore, keyId))
                    {
                        SignFileV3(fileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
                    }
                }
            }
            catch (Exception e)
            {
                File.Delete(signedFileName);
                throw e;
            }

        }

        /*
         * Create a signature of a file using a keystore.
         */
        public void SignFileV3(string fileName, KeyStore keyStore, string userId, string privateKeyPassword, string signedFileName, bool asciiArmor)
        {
            // On failure, the partial output of V3 signing with a user-id key is deleted before
            // the exception is passed on.
            try
            {
                using (Stream outStream = File.Create(signedFileName))
                {
                    using (Stream privateKeyStream = createPrivateRingStream(keyStore, userId))
                    {
                        SignFileV3(fileName, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
                    }
                }
            }
            catch (Exception e)
            {
                File.Delete(signedFileName);
                throw e;
            }
        }

        #endregion

        #region Detached signing

        /* 
        * Create a detached signature of a file
        */
        public void DetachedSignFile(string fileName, string privateKeyFileName, string privateKeyPassword, string detachedSignatureFileName, bool asciiArmor)
        {
            // If opening any input fails, the output file may not exist yet. The delete call in
            // the catch does not throw for a missing file.
            try
            {
                // NOTE: we rely on using (), as it closes the streams when an exception occurs

                using (Stream messageStream = File.OpenRead(fileName))
                using (Stream privateKeyStream = File.OpenRead(privateKeyFileName))
                using (Stream outputStream = File.Create(detachedSignatureFileName))
                {
                    DetachedSignStream(messageStream, privateKeyStream, privateKeyPassword, outputStream, asciiArmor);
                }
            }
            catch (Exception e)
            {
                // A half-written detached signature is removed so that no corrupt signature file
                // is left behind.
                File.Delete(detachedSignatureFileName);
                throw e;
            }
        }

        /* 
        * Create a detached signature of a file
        */
        public void DetachedSignFile(string fileName, KeyStore keyStore, string userId, string privateKeyPassword, string detachedSignatureFileName, bool asciiArmor)
        {
            // This is the same as the key-file overload, but the key is taken from the store by
            // user id.
            try
            {
                // NOTE: we rely on using (), as it closes the streams when an exception occurs

                using (Stream messageStream = File.OpenRead(fileName))
                using (Stream privateKeyStream = createPrivateRingStream(keyStore, userId))
                using (Stream outputStream = File.Create(detachedSignatureFileName))
                {
                    DetachedSignStream(messageStream, privateKeyStream, privateKeyPassword, outputStream, asciiArmor);
                }
             }
            catch (Exception e)
            {
                File.Delete(detachedSignatureFileName);
                throw e;
            }
        }

        /**
         * @see DetachedSignFile(string, KeyStore, string, string, string, bool)
         */
        public void DetachedSignFile(string fileName, KeyStore keyStore, Int64 keyId, string privateKeyPassword, string detachedSignatureFileName, bool asciiArmor)
        {
            // This is the same as the key-file overload, but the key is taken from the store by
            // key id.
            try
            {
                // NOTE: we rely on using (), as it closes the streams when an exception occurs

                using (Stream messageStream = File.OpenRead(fileName))
                using (Stream privateKeyStream = createPrivateRingStream(keyStore, keyId))
                using (Stream outputStream = File.Create(detachedSignatureFileName))
                {
                    DetachedSignStream(messageStream, privateKeyStream, privateKeyPassword, outputStream, asciiArmor);
                }
                    
            }
            catch (Exception e)
            {
                 File.Delete(detachedSignatureFileName);
                throw e;
            }
        }

        /**
         * Create a detached signature of a message stream
         * @param
         *      fileStream : a stream with the message than need to be signed
         *      keyStore   : a key store containing the private key with which to sign the message
         *      userId     : the user id of the key to be used from the key store
         *      privateKeyPassword: the password to unclock the private key( may be null for a key which is protected)
         *      outStream  : used when armor=false the signing is performed directrly on the stream and we retrieve the signed message through this stream
         *      asciiArmor : http://www.gnupg.org/gph/en/manual/x135.html
         */
        public void DetachedSignStream(Stream fileStream, KeyStore keyStore, string userId, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // The key stream returned from the store is not disposed here.
            Stream privateKeyStream = createPrivateRingStream(keyStore, userId);
            DetachedSignStream(fileStream, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        /// <summary>
        /// Creates a detached signature of a message
        /// </summary>
        /// <param name="fileStream">a stream with the message that need to be signed</param>
        /// <param name="keyStore">a key ring containing the private key to sign with</param>
        /// <param name="keyId">the id of the private key to be used for signing</param>
        /// <param name="privateKeyPassword">the password for the private key (may be null for unprotected keys)</param>
        /// <param name="outStream">the stream where the signature will be written to</param>
        /// <param name="asciiArmor">specifies if the signature should be made ASCII armored</param>
        /// <exception cref="Exception">any I/O exception that occurs during preparing, reading or writing the supplied streams</exception>
        public void DetachedSignStream(Stream fileStream, KeyStore keyStore, Int64 keyId, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            Stream privateKeyStream = createPrivateRingStream(keyStore, keyId);
            DetachedSignStream(fileStream, privateKeyStream, privateKeyPassword, outStream, asciiArmor);
        }

        /// <summary>
        /// Creates a detached V3 signature of a message
        /// </summary>
        /// <param name="dataStream">a stream with the message that need to be signed</param>
        /// <param name="privateKeyStream">a key ring containing the private key to sign with</param>
        /// <param name="privateKeyPassword">the password for the private key (may be null for unprotected keys)</param>
        /// <param name="outStream">the stream where the signature will be written to</param>
        /// <param name="asciiArmor">specifies if the signature should be made ASCII armored</param>
        /// <exception cref="Exception">any I/O exception that occurs during preparing, reading or writing the supplied streams</exception>
        public void DetachedSignStream(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, Stream outStream, bool asciiArmor)
        {
            // The caller's stream is kept, and only the signature packet goes inside the armor.
            Stream outputStream = null;
            if (asciiArmor)
            {
                outputStream = outStream;
                outStream = new ArmoredOutputStream(outputStream);
                SetAsciiVersionHeader(outStream);
            }

            PgpSecretKey key = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

            // Extract the private key
            PgpPrivateKey pgpPrivKey = BaseLib.ExtractPrivateKey(key, privateKeyPassword);

            // The detached path always creates a version 3 signature packet, whatever the version
            // of the key.
            PgpV3SignatureGenerator signatureGenerator = new PgpV3SignatureGenerator(key.PublicKey.Algorithm, ParseHashAlgorithm(hash.ToString()));
            // BinaryDocument: the message bytes are hashed exactly, with no line-ending
            // normalization.
            signatureGenerator.InitSign(PgpSignature.BinaryDocument, pgpPrivKey);

            {
                byte[] buffer = new byte[1048576];
                int c;
                // The data is hashed in 1 MiB chunks from its current position. None of the data
                // is written to the output; only the signature is.
                while ((c = dataStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    signatureGenerator.Update(buffer, 0, c);
                }
            }

            // create signature and write it to the output stream
            signatureGenerator.Generate().Encode(outStream);
            // Flushing pushes the signature bytes through before the armor is finished. In the
            // binary case, flushing is the last step.
            outStream.Flush();
            if (asciiArmor)
            {
                // Closing the armor adds its checksum and footer.
                BaseLib.CloseAsciiStream(outStream);
            }
        }

        /**
         * Creates a detached signature for a string
         * @param stringToSign the string which need to be signed
         * @param privateKeyStream a stream that contains the private key which can be used to sign the string
         * @param privateKeyPassword: the password for the private key
         */
        public string DetachedSignString(string stringToSign, Stream privateKeyStream, string privateKeyPassword)
        {
            // The string is signed as UTF-8 bytes, and the output is always armored so it can be
            // returned as text.
            using (Stream messageInputStream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(stringToSign)))
            using (MemoryStream outputStream = new MemoryStream())
            {
                DetachedSignStream(messageInputStream, privateKeyStream, privateKeyPassword, outputStream, true);
                // The armor has already been closed inside DetachedSignStream, so the buffer holds
                // the complete armored signature.
                return BaseLib.AsciiGetString(outputStream);
            }
        }

        /**
         * Creates a detached signature for a string
         * @param stringToSign the string which need to be signed
         * @param keyStore The key store containing the private key which can be used to sign the string
         * @param privateKeyUserId The user id of the private key which can be used to sign the string (it must be inside the keyStore)
         * @param privateKeyPassword: the password for the private key
         */
        public string DetachedSignString(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword)
        {
            // The key-store stream is disposed together with the message and output buffers when
            // the block ends.
            using (Stream messageInputStream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(stringToSign)))
            using (MemoryStream outputStream = new MemoryStream())
            using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId))
            {
                DetachedSignStream(messageInputStream, privateKeyStream, privateKeyPassword, outputStream, true);
                return BaseLib.AsciiGetString(outputStream);
            }
        }

        /**
         * Creates a detached signature for a string
         * @param stringToSign the string which need to be signed
         * @param keyStore The key store containing the private key which can be used to sign the string
         * @param privateKeyId The id of the private key which can be used to sign the string (it must be inside the keyStore)
         * @param privateKeyPassword: the password for the private key
         */
        public string DetachedSignString(string stringToSign, KeyStore keyStore, Int64 privateKeyId, string privateKeyPassword)
        {
            // This works like the user-id overload, with the key chosen by key id.
            using (Stream messageInputStream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(stringToSign)))
            using (MemoryStream outputStream = new MemoryStream())
            using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId))
            {
                DetachedSignStream(messageInputStream, privateKeyStream, privateKeyPassword, outputStream, true);
                return BaseLib.AsciiGetString(outputStream);
            }
        }

        /**
         * verifies the signature on the specified messageText with the provided signature
         * @param messageText, the text of the message for verification
         * @param detachedSignature is the armored detached signature header which contain the signature for the messageText
         */
        /// <summary>
        /// Verify OpenPGP signatures that are binary and text style with attached signature.
        ///<see cref="DetachedVerifyStream(Stream, Stream, Stream)"/>
        /// </summary>
        public bool DetachedVerifyString(string messageText, string detachedSignature, Stream publicKeyStream)
        {
            // The message is hashed as UTF-8 bytes, which matches the encoding DetachedSignString
            // uses when signing. A signature made over another encoding of the same text will not
            // verify.
            Stream messageStream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(messageText));
            // The signature text is turned into bytes and then decoded, so it may be armored text.
            Stream signatureStream = new MemoryStream(BaseLib.AsciiGetBytes(detachedSignature));
            return DetachedVerifyStream(messageStream, signatureStream, publicKeyStream);
        }

        /**
         * verifies the signature on the specified messageText with the provided signature
         * @param messageText, the text of the message for verification
         * @param detachedSignature is the armored detached signature header which contain the signature for the messageText
         */
        /// <summary>
        /// Verify OpenPGP signatures that are binary and text style with attached signature.
        ///<see cref="DetachedVerifyStream(Stream, Stream, KeyStore)"/>
        /// </summary>
        public bool DetachedVerifyString(string messageText, string detachedSignature, KeyStore keyStore)
        {
            Stream messageStream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(messageText));
            Stream signatureStream = new MemoryStream(BaseLib.AsciiGetBytes(detachedSignature));
            return DetachedVerifyStream(messageStream, signatureStream, keyStore);
        }


        /// <summary>
        /// Verify detached OpenPGP signatures that are binary and text style.
        ///<see cref="DetachedVerifyStream(Stream dataFileStream, Stream detachedSignatureStream, Stream publicKeyStream)"/>
        /// </summary>
        /// <param name="dataFileName">a string when the signature is normal text</param>
        public bool DetachedVerifyFile(string dataFileName, string detachedSignatureFileName, string publicKeyFileName)
        {
            // All three files stay open only for the duration of the check.
            using (Stream dataFileStream = File.OpenRead(dataFileName))
            using (Stream detachedSignatureStream = File.OpenRead(detachedSignatureFileName))
            using (Stream publicKeyStream = File.OpenRead(publicKeyFileName))
            {
                return DetachedVerifyStream(dataFileStream, detachedSignatureStream, publicKeyStream);
            }
        }

        /// <summary>
        /// Verify detached OpenPGP signatures that are binary and text style.
        ///<see cref="DetachedVerifyStream(Stream dataFileStream, Stream detachedSignatureStream, KeyStore keyStore)"/>
        /// </summary>
        /// <param name="dataFileName">a string when the signature is normal text</param>
        public bool DetachedVerifyFile(string dataFileName, string detachedSignatureFileName, KeyStore keyStore)
        {
            // The public key comes from the store, so only the data file and the signature file
            // are opened here.
            using (Stream dataFileStream = File.OpenRead(dataFileName))
            using (Stream detachedSignatureStream = File.OpenRead(detachedSignatureFileName))
            {
                return DetachedVerifyStream(dataFileStream, detachedSignatureStream, keyStore);
            }
        }

        /// <summary>
        /// Verify OpenPGP signatures that are binary and text style with attached signature. 
        /// </summary>
        /// <param name="dataFileStream">the stream of the message. Streams that represent binary files are supported</param>
        /// <param name="detachedSignatureStream">the stream containing the signature</param>
        /// <param name="publicKeyStream">the key containing the public key that has been used for signing; can be a keryring, or any other data containing a key</param>
        public bool DetachedVerifyStream(Stream dataFileStream, Stream detachedSignatureStream, Stream publicKeyStream)
        {
            // The decoder stream accepts both ASCII-armored and binary signatures, so either form
            // produced by DetachedSignStream can be verified here.
            Stream pIn = PgpUtilities.GetDecoderStream(detachedSignatureStream);

            PgpObjectFactory pgpFactory = new PgpObjectFactory(pIn);

            Object obj = null;
            try
            {
                // An unreadable packet stream is turned into NonPGPDataException, so callers can
                // tell "not OpenPGP at all" apart from other failures.
                obj = pgpFactory.NextPgpObject();
            }
            catch (IOException ioe)
            {
                throw new Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
            }

            // check if it is a signature list
            if (obj is PgpSignatureList)
            {
                PgpSignatureList signatureList = (PgpSignatureList)obj;
                // Only one signature from the list is checked: the first one whose signing key can
                // be found. Any later signatures in the list are ignored.
                PgpSignature signature = null;
                PgpPublicKey publicKey = null;

                // find the first signature whose key is available
                for (int i = 0; i < signatureList.Count; i++)
                {
                    signature = signatureList[i];
                    // This looks up the key by the key id stored in the signature. A null result
                    // means the key source has no matching key, and the loop moves on to the next
                    // signature.
                    publicKey = ReadPublicVerificationKey(publicKeyStream, signature.KeyId);
                    if (publicKey != null)
                    {
                        break;
                    }
                }

                // If no signature in the list has a known key, the method returns false instead of
                // throwing. Callers cannot tell an unknown signer apart from a bad signature.
                if (publicKey == null)
                {
                    return false;
                }

                signature.InitVerify(publicKey);

                byte[] buffer = new byte[1048576];
                int n;
                // The data is hashed from the stream's current position to its end, so callers
                // must pass it positioned at the start of the signed bytes.
                while ((n = dataFileStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    signature.Update(buffer, 0, n);
                }

                // Verify compares the hash of exactly the bytes fed above. Any extra or missing
                // byte in the data stream, including a different text encoding, makes it return
                // false.
                return signature.Verify();
            }
            else
            {
                // Any first object other than a signature list ends up here, such as an
                // inline-signed or compressed message. Verification only handles detached
                // signatures.
                throw new PGPException("Unknown message format: " + obj);
            }
        }

        /// <summary>
        /// Verify OpenPGP signatures that are binary and text style with attached signature. 
        /// </summary>
        /// <param name="dataFileStream">the stream of the message. Streams that represent binary files are supported</param>
        /// <param name="detachedSignatureStream">the stream containing the signature</param>
        /// <param name="keyStore">the key store containing the public key that has been used for signing</param>
        public bool DetachedVerifyStream(Stream dataFileStream, Stream detachedSignatureStream, KeyStore keyStore)
        {
            Stream pIn = PgpUtilities.GetDecoderStream(detachedSignatureStream);

            PgpObjectFactory pgpFactory = new PgpObjectFactory(pIn);

            Object obj = null;
            try
            {
                obj = pgpFactory.NextPgpObject();
            }
            catch (IOException ioe)
            {
                throw new Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
            }

            // check if it is a signature list
            if (obj is PgpSignatureList)
            {
                // This mirrors the public-key-stream overload, but it resolves signer keys from
                // the key store.
                PgpSignatureList signatureList = (PgpSignatureList)obj;
                PgpSignature signature = null;
                PgpPublicKey publicKey = null;

                // find the first signature whose key is in the key store
                for (int i = 0; i < signatureList.Count; i++)
                {
                    signature = signatureList[i];
                    publicKey = ReadPublicVerificationKey(keyStore, signature.KeyId);
                    if (publicKey != null)
                    {
                        break;
                    }
                }

                // If none of the listed signer keys is in the store, the result is false rather
                // than an exception.
                if (publicKey == null)
                {
                    return false;
                }

                signature.InitVerify(publicKey);

                byte[] buffer = new byte[1048576];
                int n;
                while ((n = dataFileStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    signature.Update(buffer, 0, n);
                }

                return signature.Verify();
            }
            else
            {
                // Only detached signature lists are accepted. Any other first packet is rejected.
                throw new PGPException("Unknown message format: " + obj);
            }
        }

        #endregion SIGNING
    }
}

using System;
using System.IO;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Bcpg;

using CalvoRia.Pgp.Exceptions;
using CalvoRia.BC;

namespace CalvoRia.Pgp
{
    public partial class PGPLib
    {
        /// <summary>
        /// 
        /// Signs a file and Encrypts it (Use this method only if you need to do both signing and encryption in a single
        /// pass.)
        ///  
        /// </summary>
        /// <param name="inputStream"> <see cref="Stream"/> that represents the data we need to process</param>
        /// <param name="embeddedFileName"> a string containing the embedded file name</param>
        /// <param name="privateKeyStream">the <see cref="Stream"/> reading the private key we use for signing</param>
        /// <param name="password">Password for decrypting the private key</param>
        /// <param name="pbePassword">Password for <strong>additional</strong> symmetric-key encryption of the OpenPGP message (PBE Password-Based Encryption)</param>
        /// <param name="publicKeyStreams">an array of <see cref="Stream"/>s reading Public Keys for encryption</param>
        /// <param name="outputStream"> a <see cref="Stream"/> that defines where to write the result</param>
        /// <param name="accessTime">a <see cref="DateTime"/> stored as the modification time of the embedded file</param>
        /// <param name="armor">a <see cref="Boolean"/> value indicating whether the data will be ASCII Armored or just raw binary output</param>
        /// <param name="withIntegrityCheck">a flag indicating <see cref="PGPLib"/> to add an integrity protection packet.
        /// It is always added when the single recipient key is an EC or ECDSA key.
        /// </param>
        /// <param name="writePgpMarker">a flag indicating whether the std OpenPgp marker tag shall be writen</param>
        private void InternalSignAndEncryptStream(Stream inputStream,
                                         string embeddedFileName,
                                         Stream privateKeyStream,
                                         string password,
                                         string pbePassword,
                                         Stream[] publicKeyStreams,
                                         Stream outputStream,
                                         DateTime accessTime,
                                         Boolean armor,
                                         bool withIntegrityCheck,
                                         Boolean writePgpMarker)
        {
            embeddedFileName = Path.GetFileName(embeddedFileName);

            // take out the details of the private key
            PgpSecretKey pgpSecKey = ReadSigningSecretKey(privateKeyStream, password);

            if (pgpSecKey.PublicKey != null && pgpSecKey.PublicKey.Version == 3)
            {
                InternalSignAndEncryptStreamV3(inputStream,
                                               embeddedFileName,
                                               new MemoryStream(pgpSecKey.GetEncoded()),
                                               password,
                                               string.Empty,
                                               publicKeyStreams,
                                               outputStream,
                                               DateTime.UtcNow,
                                               armor);
                return;
            }

            PgpSignatureGenerator signatureGenerator = null;
            Stream ___actualOutput = Stream.Null;

            if (armor)
            {
                ___actualOutput = outputStream;
                outputStream = new ArmoredOutputStream(___actualOutput);
                SetAsciiVersionHeader(outputStream);
            }

            if (writePgpMarker)
            {
                BcpgOutputStream pgpMarkerOut = new BcpgOutputStream(outputStream);
                writeMarker(pgpMarkerOut);
                pgpMarkerOut.Flush();
            }

            PgpPublicKey[] pgpEncKeys = new PgpPublicKey[publicKeyStreams.Length];

            // each Stream in the Array contains the data for a PublicKey
            for (int i = 0; i < publicKeyStreams.Length; i++)
            {
                pgpEncKeys[i] = ReadPublicKeyForEncryption(publicKeyStreams[i]);
            }

            CompressionAlgorithmTag compressionAlg = ParseCompressionAlgorithm(Compression.ToString());
            SymmetricKeyAlgorithmTag cypher = ParseSymmetricAlgorithm(Cypher.ToString());

            if (pgpEncKeys.Length == 1)
            {
                compressionAlg = PreferredCompression(pgpEncKeys[0]);
                cypher = PreferredCypher(pgpEncKeys[0]);

                if (pgpEncKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.EC) 
                    || pgpEncKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa))
                {
                    withIntegrityCheck = true;
                }
            }

            // this object generates PGP data.
            PgpEncryptedDataGenerator pk6EncryptedDataGenerator = new PgpEncryptedDataGenerator(cypher, withIntegrityCheck, new SecureRandom());

            if (pbePassword != null && !string.Empty.Equals(pbePassword))
            {
                pk6EncryptedDataGenerator.AddMethod(pbePassword.ToCharArray());
            }

            foreach (PgpPublicKey pgpKey in pgpEncKeys)
            {
                pk6EncryptedDataGenerator.AddMethod(pgpKey);
            }

            using (Stream ___open = pk6EncryptedDataGenerator.Open(outputStream, new byte[1 << 20]))
            {
                PgpPrivateKey signingKey = BaseLib.ExtractPrivateKey(pgpSecKey, password);

                signatureGenerator = new PgpSignatureGenerator(pgpSecKey.PublicKey.Algorithm, ParseHashAlgorithm(Hash.ToString()));
                signatureGenerator.InitSign(PgpSignature.BinaryDocument, signingKey);

                //// Make sure embedded Username is properly set
                foreach (string userId in pgpSecKey.PublicKey.GetUserIds())
                {
                    PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();

                    spGen.SetSignerUserId(false, userId);
                    signatureGenerator.SetHashedSubpackets(spGen.Generate());

                    // Just the first one!
                    break;
                }

                PgpCompressedDataGenerator pk6CompressedDataGenerator = new PgpCompressedDataGenerator(compressionAlg);
                PgpLiteralDataGenerator pk6LiteralDataGenerator = new PgpLiteralDataGenerator();

                Stream literalOut = null;
                Stream ___intermOut = null;

                if (compressionAlg == CompressionAlgorithmTag.Uncompressed)
                {
                    signatureGenerator.GenerateOnePassVersion(false).Encode(___open);

                    // Create the Literal Data packet
                    literalOut = pk6LiteralDataGenerator.Open(___open, GetContentType(), embeddedFileName, accessTime, new byte[1 << 16]);
                }
                else
                {
                    // Create the compressed data and pipe it to the output
                    ___intermOut = pk6CompressedDataGenerator.Open(___open);
                    signatureGenerator.GenerateOnePassVersion(false).Encode(___intermOut);
                    literalOut = pk6LiteralDataGenerator.Open(___intermOut, GetContentType(), embeddedFileName, accessTime, new byte[1 << 16]);
                }

                using (literalOut)
                {
                    byte[] tmpDataArr = new byte[65536];
                    int length;

                    while ((length = inputStream.Read(tmpDataArr, 0, tmpDataArr.Length)) > 0)
                    {
                        literalOut.Write(tmpDataArr, 0, length);
                        signatureGenerator.Update(tmpDataArr, 0, length);
                    }
                }

                pk6LiteralDataGenerator.Close();
                if (___intermOut == null)
                {
                    signatureGenerator.Generate().Encode(___open);
                }
                else
                {
                    // write compressed data packet
                    signatureGenerator.Generate().Encode(___intermOut);
                    ___intermOut.Flush();
                }
                pk6CompressedDataGenerator.Close();
            }

            pk6EncryptedDataGenerator.Close();
            if (armor) { BaseLib.CloseAsciiStream(outputStream); }
        }

        private void InternalSignAndEncryptStreamV3(Stream inputStream,
                                      string embeddedFileName,
                                      Stream privateKeyStream,
                                      string password,
                                      string pbePassword,
                                      Stream publicKeyStream,
                                      Stream outputStream,
                                      DateTime accessTime,
                                      Boolean armor)
        {
            InternalSignAndEncryptStreamV3(inputStream,
                                           embeddedFileName,
                                           privateKeyStream,
                                           password,
                                           pbePassword,
                                           new Stream[] { publicKeyStream },
                                           outputStream,
                                           accessTime,
                                           armor);
        }

        private void InternalSignAndEncryptStreamV3(Stream inputStream,
                                      string embeddedFileName,
                                      Stream privateKeyStream,
                                      string password,
                                      string pbePassword,
                                      Stream[] publicKeyStreams,
                                      Stream outputStream,
                                      DateTime accessTime,
                                      Boolean armor)
        {
            embeddedFileName = Path.GetFileName(embeddedFileName);

            PgpEncryptedDataGenerator pk6EncryptedDataGenerator = null;
            PgpCompressedDataGenerator pk6CompressedDataGenerator = null;
            PgpSignatureGenerator signatureGenerator = null;
            Stream actualOutput = null;

            if (armor)
            {
                actualOutput = outputStream;
                outputStream = new ArmoredOutputStream(actualOutput);
                this.SetAsciiVersionHeader(outputStream);
            }

            PgpPublicKey[] pgpPublicKeys = new PgpPublicKey[publicKeyStreams.Length];

            for (int i = 0; i < publicKeyStreams.Length; i++)
            {
                pgpPublicKeys[i] = ReadPublicKeyForEncryption(publicKeyStreams[i]);
            }

            try
            {
                CompressionAlgorithmTag compressionAlg = ParseCompressionAlgorithm(Compression.ToString());
                SymmetricKeyAlgorithmTag cypher = ParseSymmetricAlgorithm(Cypher.ToString());

                if (pgpPublicKeys.Length == 1)
                {
                    compressionAlg = PreferredCompression(pgpPublicKeys[0]);
                    cypher = PreferredCypher(pgpPublicKeys[0]);
                }

                bool isWithIntegrityPacket = false;

                // this object generates PGP data.
                pk6EncryptedDataGenerator = new PgpEncryptedDataGenerator(cypher, isWithIntegrityPacket, new SecureRandom());

                if (pbePassword != null && !string.Empty.Equals(pbePassword))
                {
                    pk6EncryptedDataGenerator.AddMethod(pbePassword.ToCharArray());
                }

                foreach (PgpPublicKey pgpKey in pgpPublicKeys)
                {
                    pk6EncryptedDataGenerator.AddMethod(pgpKey);
                }

                using (Stream ___open = pk6EncryptedDataGenerator.Open(outputStream, new byte[1 << 16]))
                {
                    pk6CompressedDataGenerator = new PgpCompressedDataGenerator(compressionAlg);

                    // take out the details of the private key
                    PgpSecretKey pgpSecKey = ReadSigningSecretKey(privateKeyStream, password);
                    PgpPrivateKey signingKey = BaseLib.ExtractPrivateKey(pgpSecKey, password);

                    signatureGenerator = new PgpSignatureGenerator(pgpSecKey.PublicKey.Algorithm, ParseHashAlgorithm(Hash.ToString()));

                    signatureGenerator.InitSign(PgpSignature.BinaryDocument, signingKey);

                    // Make sure embedded Username is properly set
                    foreach (string userId in pgpSecKey.PublicKey.GetUserIds())
                    {
                        PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();

                        spGen.SetSignerUserId(false, userId);
                        signatureGenerator.SetHashedSubpackets(spGen.Generate());

                        // Just the first one!
                        break;
                    }

                    PgpLiteralDataGenerator pk6LiteralDataGenerator = new PgpLiteralDataGenerator();

                    Stream literalOut = null;
                    Stream ___intermOut = null;

                    if (compressionAlg == CompressionAlgorithmTag.Uncompressed)
                    {
                        signatureGenerator.GenerateOnePassVersion(false).Encode(___open);
                        // Create the Literal Data packet
                        literalOut = pk6LiteralDataGenerator.Open(___open, GetContentType(), embeddedFileName, accessTime, new byte[1 << 16]);
                    }
                    else
                    {
                        // Create the compressed data and pipe it to the output
                        ___intermOut = pk6CompressedDataGenerator.Open(___open);
                        signatureGenerator.GenerateOnePassVersion(false).Encode(___intermOut);
                        literalOut = pk6LiteralDataGenerator.Open(___intermOut, GetContentType(), embeddedFileName, accessTime, new byte[1 << 16]);
                    }

                    using (literalOut)
                    {
                        // this is the actual out where the message is written.
                        byte[] tmpDataArr = new byte[65536];
                        int length;

                        while ((length = inputStream.Read(tmpDataArr, 0, tmpDataArr.Length)) > 0)
                        {
                            literalOut.Write(tmpDataArr, 0, length);
                            signatureGenerator.Update(tmpDataArr, 0, length);
                        }
                    }

                    if (___intermOut == null)
                    {
                        signatureGenerator.Generate().Encode(___open);
                    }
                    else
                    {
                        // write compressed data packet
                        signatureGenerator.Generate().Encode(___intermOut);
                        pk6CompressedDataGenerator.Close();
                    }
                }
            }
            finally
            {
                if (armor) { BaseLib.CloseAsciiStream(outputStream); }
            }
        }

        /// <summary>
        /// Writes single file data packet to the specified stream.
        /// </summary>
        /// <param name="fOut">
        /// A <see cref="Stream"/>
        /// </param>
        /// <returns>
        /// A <see cref="System.String"/>
        /// </returns>
        private string ParseLiteralData(PgpLiteralData ld, Stream fOut)
        {
            Debug("Decrypted file original name is {0}", ld.FileName);

            string fileName = ld.FileName;
            Stream unc = ld.GetInputStream();

            Stream createdOut = null;
            if (fOut == null)
            {
                fOut = createdOut = File.Create(Path.GetFileName(fileName));
            }

            byte[] buf = new byte[1 << 20];
            int len;

            using (createdOut)
            {
                while ((len = unc.Read(buf, 0, buf.Length)) > 0)
                {
                    fOut.Write(buf, 0, len);
                }
            }

            return fileName;
        }

        /// <summary>
        /// Parses earlier identified literal data i.e. single file
        /// </summary>
        /// <param name="ld">
        /// A <see cref="PgpLiteralData"/>
        /// </param>
        /// <param name="ops">
        /// A <see cref="PgpOnePassSignature"/>
        /// </param>
        /// <param name="fOut">
        /// A <see cref="Stream"/>
        /// </param>
        /// <returns>
        /// most specific file name related to message - if available
        /// </returns>
        private string ParseLiteralData(PgpLiteralData ld, PgpOnePassSignature ops, Stream fOut)
        {
            string fileName = ld.FileName;
            Stream unc = ld.GetInputStream();

            Stream createdOut = null;
            if (fOut == null)
            {
                fOut = createdOut = new FileStream(Path.GetFileName(fileName), FileMode.Create);
            }

            byte[] buf = new byte[1 << 20];
            int len;

            using (createdOut)
            {
                while ((len = unc.Read(buf, 0, buf.Length)) > 0)
                {
                    if(ops != null)
                    {
                        ops.Update(buf, 0, len);
                    }
                    fOut.Write(buf, 0, len);
                }
            }

            return fileName;
        }

        private string[] ParseLiteralDataTo(PgpLiteralData ld, PgpOnePassSignature signature, string folderName)
        {
            string fileName = ld.FileName;

            if (fileName.ToUpper().EndsWith(".TAR"))
            {
                // inner file is tar archive - lets unpack it
                CalvoRia.Tar.TarReader tr = new CalvoRia.Tar.TarReader(ld.GetInputStream());
                return tr.ExtractAll(folderName);
            }
            else
            {
                string outputFileName = Path.Combine(folderName, Path.GetFileName(fileName));
                using (Stream fOut = File.Create(outputFileName))
                {
                    this.ParseLiteralData(ld, signature, fOut);

                    return new string[] { outputFileName };
                }
            }
        }

        private string ParseLiteralDataVersion3(PgpLiteralData ld, PgpSignature signature, Stream fOut)
        {
            string fileName = ld.FileName;

            using (Stream unc = ld.GetInputStream())
            {

                byte[] buf = new byte[1 << 20];
                int len;

                while ((len = unc.Read(buf, 0, buf.Length)) > 0)
                {
                    if (signature != null)
                    {
                        signature.Update(buf, 0, len);
                    }
                    fOut.Write(buf, 0, len);
                }
            }

            return fileName;
        }

        private string[] ParseLiteralDataVersion3To(PgpLiteralData ld, PgpSignature ops, string folderName)
        {
            string fileName = ld.FileName;

            if (fileName.ToUpper().EndsWith(".TAR"))
            {
                // inner file is tar archive - lets unpack it
                CalvoRia.Tar.TarReader tr = new CalvoRia.Tar.TarReader(ld.GetInputStream());
                return tr.ExtractAll(folderName);                
            }
            else
            {
                string outputFileName = Path.Combine(folderName, Path.GetFileName(fileName));
                using (Stream fOut = File.Create(outputFileName))
                {
                    this.ParseLiteralDataVersion3(ld, ops, fOut);

                    return new string[] {outputFileName};
                }
            }
        }


        /// <summary>
        /// Iterates over all message/files in composite data message and write them to <see cref="Stream"/>
        /// Throws <see cref="SignatureException"/> if signature is invalid
        /// </summary>
        /// <param name="message">
        /// "compressed data" packet that need to be parsed
        /// A <see cref="PgpCompressedData"/>
        /// </param>
        /// <param name="verifySignature">
        /// a flag, indicating <see cref="PGPLib"/> to verify the signature of the message
        /// </param>
        /// <param name="hasSignature">
        /// Out flag, indicating <see cref="PGPLib"/> that the message has an attached signature
        /// </param>
        /// <param name="publicKeyStream">
        ///  <see cref="Stream"/> object that contains the Public Key, used for signature verification
        /// </param>
        /// <param name="outputFileStream">
        /// <see cref="Stream"/> where the data of the message is written
        /// </param>
        /// <returns>most specific file name related to message - if available
        /// </returns>
        /// <exception cref="NonPGPDataException">
        /// if given data is not a valid OpenPGP Message
        /// </exception>
        private string ParseCompressedData(PgpCompressedData message, 
                                           bool verifySignature, 
                                           out bool hasSignature, 
                                           KeyStore keyStore,
                                           Stream publicKeyStream, 
                                           Stream outputFileStream)
        {
            Debug("Decrypted data compression algorithm is {0}", message.Algorithm.ToString());
            
            hasSignature = false;
            PgpObjectFactory subpgpFact = new PgpObjectFactory(message.GetDataStream());
            object msgBlock = subpgpFact.NextPgpObject();
            if (msgBlock is PgpLiteralData)
            {
                Debug("Found literal packet");
                return ParseLiteralData((PgpLiteralData)msgBlock, outputFileStream);
            }
            else if (msgBlock is PgpOnePassSignatureList)
            {
                Debug("Found signature");
                hasSignature = true;
                if (verifySignature)
                {
                    return ParseSignedData((PgpOnePassSignatureList)msgBlock, subpgpFact, keyStore, publicKeyStream, outputFileStream);                    
                }
                else
                {
                    return ParseSignedData((PgpOnePassSignatureList)msgBlock, subpgpFact, null, null, outputFileStream);
                }
            }
            else if (msgBlock is PgpSignatureList)
            {
                Debug("Found signature version 3");
                hasSignature = true;
                if (verifySignature)
                {
                    return ParseSignedDataVersion3((PgpSignatureList)msgBlock, subpgpFact, keyStore, publicKeyStream, outputFileStream);                    
                }
                else
                {
                    return ParseSignedDataVersion3((PgpSignatureList)msgBlock, subpgpFact, null, null, outputFileStream);
                }
            }
            else
            {
                throw new NonPGPDataException("Unknown message format: " + msgBlock);
            }
        }

        private string[] ParseCompressedDataTo(PgpCompressedData message, 
                                               bool verifySignature, 
                                               KeyStore keyStore, 
                                               Stream publicKeyStream,  
                                               string outputFolderName)
        {
            PgpObjectFactory subpgpFact = new PgpObjectFactory(message.GetDataStream());

            object msgBlock = subpgpFact.NextPgpObject();

            if (msgBlock is PgpLiteralData)
            {
                return ParseLiteralDataTo((PgpLiteralData)msgBlock, null, outputFolderName);
            }
            else if (msgBlock is PgpOnePassSignatureList)
            {
                if (verifySignature)
                {
                    return ParseSignedDataTo((PgpOnePassSignatureList)msgBlock, subpgpFact, keyStore, publicKeyStream, outputFolderName);
                }
                else
                {
                    return ParseSignedDataTo((PgpOnePassSignatureList)msgBlock, subpgpFact, null , null, outputFolderName);
                }
            }
            else if (msgBlock is PgpSignatureList)
            {
                if (verifySignature)
                {
                    return ParseSignedDataVersion3To((PgpSignatureList)msgBlock, subpgpFact, keyStore, publicKeyStream, outputFolderName);
                }
                else
                {
                    return ParseSignedDataVersion3To((PgpSignatureList)msgBlock, subpgpFact, null, null, outputFolderName);
                }
            }
            else
            {
                throw new NonPGPDataException("Unknown message format: " + msgBlock);
            }

        }

        /// <summary>
        /// Reads a signed message and  all files in it to given <see cref="Stream"/> 
        /// </summary>
        /// <param name="onePassList">
        /// A <see cref="PgpOnePassSignatureList"/>
        /// </param>
        /// <param name="factory">
        /// A <see cref="PgpObjectFactory"/>
        /// </param>
        /// <param name="publicKeyStream">
        /// <see cref="Stream"/> containing the Public Key for signature verification.
        /// </param>
        /// <param name="outputFileStream">
        /// <see cref="Stream"/> where the data of the message is written
        /// </param>
        /// <returns>
        /// most specific file name related to message - if available
        /// </returns>
        private string ParseSignedData(PgpOnePassSignatureList onePassList, PgpObjectFactory factory, KeyStore keyStore, Stream publicKeyStream, Stream outputFileStream)
        {
            // we need to read one item from the one pass signature list so that we can check that the signature
            // is correct later
            PgpOnePassSignature ops = null;
            PgpPublicKey key = null;
            
            if (publicKeyStream != null || keyStore != null)
            {
                // iterate over all signatures
                for (int i = 0; i != onePassList.Count; i++)
                {
                    ops = onePassList[i];

                    if (publicKeyStream != null)
                    {
                        // and try to find signature which could be verified with our public key
                        key = ReadPublicVerificationKey(publicKeyStream, ops.KeyId);
                    }
                    else 
                    {
                        key = ReadPublicVerificationKey(keyStore, ops.KeyId);
                    }

                    if (key != null)
                    {
                        Debug("Signed with key {0}", KeyPairInformation.KeyIdToHex(key.KeyId));
                        break;
                    }
                    else
                    {
                        Debug("Signed with unknown key {0}", KeyPairInformation.KeyIdToHex(ops.KeyId));
                    }
                }

                if (key != null)
                {
                    ops.InitVerify(key);
                }
            }

            // another literal data wrapper 
            object message = factory.NextPgpObject();

            string fileName = "";

            // Data? Write to the pre-defined Data structure
            if (message is PgpLiteralData)
            {
                if (key != null)
                {
                    fileName = ParseLiteralData((PgpLiteralData)message, ops, outputFileStream);
                }
                else
                {
                    fileName = ParseLiteralData((PgpLiteralData)message, outputFileStream);
                }
            }
            else
            {
                throw new PGPException("Unknown message format: " + message);
            }

            if (publicKeyStream != null || keyStore != null)
            {
                if (key == null)
                {
                    Debug("The signature of the message does not correspond to the provided public key.");
                    throw new SignatureException("The signature of the message does not correspond to the provided public key.");
                }

                message = factory.NextPgpObject();

                if(ops != null)
                {
                    PgpSignatureList l = message as PgpSignatureList;
                    if (l == null || !ops.Verify(l[0]))
                    {
                        Debug("The signature of the message did not passed verification.");
                        throw new SignatureException("The signature of the message did not passed verification.");
                    }
                }
            }

            return fileName;
        }

        private string[] ParseSignedDataTo(PgpOnePassSignatureList onePassList, PgpObjectFactory factory, KeyStore keyStore, Stream publicKeyStream, string outputFolderName)
        {
            // we need to read one item from the one pass signature list so that we can check that the signature
            // is correct later
            PgpOnePassSignature ops = null;
            PgpPublicKey key = null;

            if (publicKeyStream != null || keyStore != null)
            {
                // iterate over all signatures
                for (int i = 0; i != onePassList.Count; i++)
                {
                    ops = onePassList[i];

                    if (publicKeyStream != null)
                    {
                        // and try to find signature which could be verified with our public key
                        key = ReadPublicVerificationKey(publicKeyStream, ops.KeyId);
                    }
                    else
                    {
                        key = ReadPublicVerificationKey(keyStore, ops.KeyId);
                    }

                    if (key != null)
                    {
                        break;
                    }
                }

                if (key != null)
                {
                    ops.InitVerify(key);
                }
            }

            // another literal data wrapper 
            object message = factory.NextPgpObject();

            string[] fileNames = new string[] { };

            // Data? Write to the pre-defined Data structure
            if (message is PgpLiteralData)
            {
                if (key != null)
                {
                    fileNames = ParseLiteralDataTo((PgpLiteralData)message, ops, outputFolderName);
                }
                else
                {
                    fileNames = ParseLiteralDataTo((PgpLiteralData)message, null, outputFolderName);
                }
            }
            else
            {
                throw new NonPGPDataException("Unknown message format: " + message);
            }

            if (publicKeyStream != null || keyStore != null)
            {
                if (key == null)
                {
                    Debug("The signature of the message does not correspond to the provided public key.");
                    throw new SignatureException("The signature of the message does not correspond to the provided public key.");
                }

                message = factory.NextPgpObject();

                if (ops != null)
                {
                    PgpSignatureList l = message as PgpSignatureList;
                    if (l == null || !ops.Verify(l[0]))
                    {
                        Debug("The signature of the message did not passed verification.");
                        throw new SignatureException("The signature of the message did not passed verification.");
                    }
                }
            }

            return fileNames;
        }

        /// <summary>
        /// Reads a signed message and  all files in it to given <see cref="Stream"/>    
        /// </summary>
        /// <param name="signatureList">
        /// A <see cref="PgpSignatureList"/> containing each signature in the message
        /// </param>
        /// <param name="factory">
        /// A <see cref="PgpObjectFactory"/>
        /// </param>
        /// <param name="publicKeyStream">
        /// <see cref="Stream"/> containing the Public Key for signature verification.
        /// </param>
        /// <param name="outputFileStream">
        /// <see cref="Stream"/> where the data of the message is written
        /// </param>
        /// <returns>
        /// most specific file name related to message - if available
        /// </returns>
        private string ParseSignedDataVersion3(PgpSignatureList signatureList, PgpObjectFactory factory, KeyStore keyStore, Stream publicKeyStream, Stream outputFileStream)
        {
            // allowed types: BinaryDocument, CanonicalTextDocument or DefaultCertification
            PgpSignature signature = null;

            // the publicKey itself
            PgpPublicKey key = null;

            if (publicKeyStream != null || keyStore != null)
            {
                // iterate over signatures
                for (int i = 0; i < signatureList.Count; i++)
                {
                    signature = signatureList[i];

                    // Only those 3 types are accepted
                    if (signature.SignatureType == PgpSignature.BinaryDocument || signature.SignatureType == PgpSignature.CanonicalTextDocument || signature.SignatureType == PgpSignature.DefaultCertification)
                    {
                        // and try to find signature which could be verified with our public key
                        if (publicKeyStream != null)
                        {
                            key = ReadPublicVerificationKey(publicKeyStream, signature.KeyId);
                        }
                        else 
                        {
                            key = ReadPublicVerificationKey(keyStore, signature.KeyId);
                        }

                        if (key != null)
                        {
                            Debug("Message signed with Key Id {0}", KeyPairInformation.KeyIdToHex(key.KeyId));
                            break;
                        }
                        else
                        {
                            Debug("Message signed with Unknown Key Id {0}", KeyPairInformation.KeyIdToHex(signature.KeyId));
                        }
                    }
                }

                if (key != null)
                {
                    signature.InitVerify(key);
                }
            }

            // another literal data wrapper 
            object message = factory.NextPgpObject();

            string fileName = "";

            // Data? Write to the pre-defined Data structure
            if (message is PgpLiteralData)
            {
                if (key != null)
                {
                    fileName = ParseLiteralDataVersion3((PgpLiteralData)message, signature, outputFileStream);
                }
                else
                {
                    fileName = ParseLiteralDataVersion3((PgpLiteralData)message, null, outputFileStream);
                }
            }
            else
            {
                throw new NonPGPDataException("Unknown message format: " + message);
            }

            if (publicKeyStream != null || keyStore != null)
            {
                if (key == null)
                {
                    Debug("The signature of the message does not correspond to the provided public key.");
                    throw new SignatureException("The signature of the message does not correspond to the provided public key.");
                }

                if(!signature.Verify())
                {
                    Debug("The signature of the message did not passed verification.");
                    throw new SignatureException("The signature of the message did not passed verification.");
                }
            }

            return fileName;
        }

        private string[] ParseSignedDataVersion3To(PgpSignatureList signatureList, PgpObjectFactory factory, KeyStore keyStore, Stream publicKeyStream, string outputFolderName)
        {
            // allowed types: BinaryDocument, CanonicalTextDocument or DefaultCertification
            PgpSignature signature = null;

            // the publicKey itself
            PgpPublicKey key = null;

            if (publicKeyStream != null || keyStore != null)
            {
                // iterate over signatures
                for (int i = 0; i < signatureList.Count; i++)
                {
                    signature = signatureList[i];

                    // Only those 3 types are accepted
                    if (signature.SignatureType == PgpSignature.BinaryDocument || signature.SignatureType == PgpSignature.CanonicalTextDocument || signature.SignatureType == PgpSignature.DefaultCertification)
                    {
                        // and try to find signature which could be verified with our public key
                        if (publicKeyStream != null)
                        {
                            key = ReadPublicVerificationKey(publicKeyStream, signature.KeyId);
                        }
                        else
                        {
                            key = ReadPublicVerificationKey(keyStore, signature.KeyId);
                        }

                        if (key != null)
                        {
                            break;
                        }
                    }
                }

                if (key != null)
                {
                    signature.InitVerify(key);
                }
            }

            // another literal data wrapper 
            object message = factory.NextPgpObject();

            string[] fileNames = new string[] { };

            // Data? Write to the pre-defined Data structure
            if (message is PgpLiteralData)
            {
                if (key != null)
                {
                    fileNames = ParseLiteralDataVersion3To((PgpLiteralData)message, signature, outputFolderName);
                }
                else
                {
                    fileNames = ParseLiteralDataVersion3To((PgpLiteralData)message, null, outputFolderName);
                }
            }
            else
            {
                throw new NonPGPDataException("Unknown message format: " + message);
            }

            if (publicKeyStream != null || keyStore != null)
            {
                if (key == null)
                {
                    Debug("The signature of the message does not correspond to the provided public key.");
                    throw new SignatureException("The signature of the message does not correspond to the provided public key.");
                }

                if (!signature.Verify())
                {
                    Debug("The signature of the message did not passed verification.");
                    throw new SignatureException("The signature of the message did not passed verification.");
                }
            }

            return fileNames;
        }

        private string ParsePBEEncryptedData(PgpEncryptedDataList enc, 
                                             bool signatureVerify, 
                                             out bool isSigned, 
                                             string passwd, 
                                             KeyStore keyStore, 
                                             Stream publicKeyStream, 
                                             Stream outputFileStream)
        {
               isSigned = false;
                Stream clear = null;

                PgpPbeEncryptedData pbe = null;

                // detect what level of PBE Support is required PgpPbeEncryptedData or Pgp2xPbeEncryptedData
                // and support it internally
                if ((object)enc is Pgp2xPbeEncryptedData)
                {
                    try
                    {
                        clear = ((Pgp2xPbeEncryptedData)(object)enc).GetDataStream(passwd.ToCharArray());
                    }
                    catch (PgpDataValidationException e)
                    {
                        throw new WrongPasswordException("Decryption password is incorrect.", e.GetBaseException());
                    }
                }
                else
                {
                    foreach (object encryptedObject in enc.GetEncryptedDataObjects())
                    {
                        if (encryptedObject is PgpPbeEncryptedData)
                        {
                            pbe = (PgpPbeEncryptedData)encryptedObject;
                            try
                            {
                                clear = pbe.GetDataStream(passwd.ToCharArray());
                                break;
                            }
                            catch (PgpDataValidationException e)
                            {
                                throw new WrongPasswordException("Decryption password is incorrect.", e.GetBaseException());
                            }

                        }
                    }
                }

                if (clear == null)
                {
                    throw new FileIsEncryptedException("The file is encrypted with an OpenPGP key. Use DecryptFile instead.");
                }
                else
                {
                    string fileName = string.Empty;

                    PgpObjectFactory pgpFact = new PgpObjectFactory(clear);
                    object message = pgpFact.NextPgpObject();

                    // files encypted are usually compressed
                    if (message is PgpCompressedData)
                    {
                        fileName = ParseCompressedData((PgpCompressedData)message, signatureVerify, out isSigned, keyStore, publicKeyStream, outputFileStream);
                    }
                    else if (message is PgpOnePassSignatureList)
                    // if the decrypted data is not PgpCompressed it can be signed with an OnePassSignature 
                    // (comparable to a regular signature of a file.
                    {
                        isSigned = true;
                        if (signatureVerify)
                        {
                            fileName = ParseSignedData((PgpOnePassSignatureList)message, pgpFact, keyStore, publicKeyStream, outputFileStream);
                        }
                        else
                        {
                            fileName = ParseSignedData((PgpOnePassSignatureList)message, pgpFact, null, null, outputFileStream);
                        }
                    }
                    else if (message is PgpSignatureList)
                    // or it can be signed with a regular signature. 
                    {
                        isSigned = true;
                        if (signatureVerify)
                        {
                            fileName = ParseSignedDataVersion3((PgpSignatureList)message, pgpFact, keyStore, publicKeyStream, outputFileStream);
                        }
                        else
                        {
                            fileName = ParseSignedDataVersion3((PgpSignatureList)message, pgpFact, null, null, outputFileStream);
                        }

                    }
                    else if (message is PgpLiteralData)
                    // or we have a raw data message which is not compressed
                    {
                        fileName = ParseLiteralData((PgpLiteralData)message, outputFileStream);
                    }
                    else
                    {
                        if (message == null)
                        {
                            throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
                        }
                        else
                        {
                            throw new NonPGPDataException("Unknown message format: " + message);
                        }
                    }

                    if (pbe != null && pbe.IsIntegrityProtected())
                    {
                        try
                        {
                            // Verify returns true or false. 
                            if (!pbe.Verify())
                            {
                                throw new IntegrityCheckException("The encrypted data is corrupted!");
                            }
                        }
                        // if integrity packet is not found, just do nothing
                        catch (PGPException)
                        {
                        }
                    }
                    return fileName;
                }

        }
    }
}

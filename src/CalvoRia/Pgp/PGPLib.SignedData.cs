namespace CalvoRia.Pgp
{
    using Org.BouncyCastle.Bcpg;
    using Org.BouncyCastle.Bcpg.OpenPgp;
    using Org.BouncyCastle.Security;
    using System;
    using System.IO;
    using CalvoRia.Pgp.Exceptions;

    /// <summary>
    ///   Implements basic PGP actions like Encryption, Decryption, Signing and Verification
    /// 
    /// </summary>
    public partial class PGPLib
    {        
        /// <summary>
        /// Internal method. Most of the encryption logic.
        /// </summary>
        /// <param name="dataStream">An input stream</param>
        /// <param name="fileName">A file name</param>
        /// <param name="publicKeys">an array of public keys - recepients</param>
        /// <param name="outputStream">An output stream</param>
        /// <param name="asciiArmor">Apply ASCII Armor</param>
        /// <param name="withIntegrityCheck">Apply Integrity Check</param>
        /// <param name="writePgpMarker">Write PGP Marker at the begining of the output stream</param>
        internal void InternalEncryptStream(Stream dataStream, String fileName, PgpPublicKey[] publicKeys, Stream outputStream, Boolean asciiArmor, Boolean withIntegrityCheck, Boolean writePgpMarker)
        {
            // A null or empty name falls back to the CONSOLE constant, so the literal packet
            // always carries a file name.
            if ((fileName == null) || String.Empty.Equals(fileName))
            {
                fileName = PGPLib.CONSOLE;
            }


            Stream rawOutputStream = Stream.Null;
            Stream _out = outputStream;

            // Ascii Armor (Base64 encoding) will be applied if requested
            if (asciiArmor)
            {
                // The caller's stream is kept in rawOutputStream, and every packet below is written through
                // the armoring wrapper instead.
                rawOutputStream = _out;
                _out = new ArmoredOutputStream(rawOutputStream);
                // The version header is set before any packet is written, so it is part of the
                // armor header block.
                SetAsciiVersionHeader(_out);
            }


            CompressionAlgorithmTag compressionAlgorithm = ParseCompressionAlgorithm(Compression.ToString());                       
            SymmetricKeyAlgorithmTag cypherAlgorithm = ParseSymmetricAlgorithm(Cypher.ToString());

            // if we have only one recepient, use his preferred algorithms instead of non-std local settings
            if (publicKeys.Length == 1) {
                // With exactly one recipient, that key's preferred compression and cipher replace
                // the configured Compression and Cypher values; with two or more, the configured
                // values are used so no single key's preferences decide.
                compressionAlgorithm = PreferredCompression(publicKeys[0]);
                cypherAlgorithm = PreferredCypher(publicKeys[0]);

                // EC/ECDsa keys always use integrity protection
                if (publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.EC) ||
                    publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa)) {
                    // This overrides a false withIntegrityCheck from the caller, but only in the
                    // single-recipient case.
                    withIntegrityCheck = true;
                }
            }

            // an generator of the encrypted data
            // initialize a secure random generator
            PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(cypherAlgorithm, withIntegrityCheck, new SecureRandom());

            // assign the recepients of the message
            foreach (PgpPublicKey publicKey in publicKeys) {
                // Each recipient gets its own session-key packet, so any one of the matching
                // private keys can decrypt the message.
                encryptedDataGenerator.AddMethod(publicKey);
            }

            
            // write the PGP Marker ( see http://tools.ietf.org/id/draft-ietf-openpgp-rfc4880bis-09.txt )
            if (writePgpMarker) {
                // The marker goes onto the armored stream when armor is on, and it comes before
                // the encrypted packet because it is written before Open is called.
                BcpgOutputStream bcpgOut = new BcpgOutputStream(_out);
                writeMarker(bcpgOut);
                // The flush pushes the marker bytes out before the encrypted data generator starts
                // writing to the same stream.
                bcpgOut.Flush();
            }
            
            // create the encrypted stream over the output
            Stream encryptedOut = encryptedDataGenerator.Open(_out, new byte[1048576]);

            // The outer finally disposes encryptedOut even when reading the input or compressing
            // fails.
            try {

                // create a generator of the literal data
                PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compressionAlgorithm);

                PgpLiteralDataGenerator literalGenerator = null;
                Stream literalOut = null;
                try {    
                    literalGenerator = new PgpLiteralDataGenerator();
                    
                    // open the literal data
                    if (CompressionAlgorithmTag.Uncompressed.Equals(compressionAlgorithm))
                    {
                        // Without compression the literal packet sits directly inside the
                        // encrypted packet. The 1048576-byte (1 MiB) buffer makes the literal data
                        // be written in partial-length chunks, so the input length need not be
                        // known in advance.
                        literalOut = literalGenerator.Open(encryptedOut, GetContentType(), fileName, DateTime.UtcNow, new Byte[1048576]);
                        using (literalOut) {
                            // The using block closes literalOut after the last byte, which ends
                            // the literal packet before the outer layers are closed.
                            BC.BaseLib.PipeAll(dataStream, literalOut);
                        }
                    }
                    else
                    {
                        // With compression the layering is encrypted, then compressed, then
                        // literal. The compressed stream is opened inline and is ended later by
                        // compressedDataGenerator.Close.
                        literalOut = literalGenerator.Open(compressedDataGenerator.Open(encryptedOut), GetContentType(), fileName, DateTime.UtcNow, new Byte[1048576]);
                        using (literalOut) {
                            BC.BaseLib.PipeAll(dataStream, literalOut);
                        }
                    }

                } finally {
                    if (literalGenerator != null) {
                        // Close runs in finally, so the literal generator is released even when
                        // PipeAll throws.
                        literalGenerator.Close();
                    }
                }

                // close the creators
                compressedDataGenerator.Close();

            } finally {
                if (encryptedOut != null) {
                    // The encrypted stream must be finished before the armor is closed. Otherwise
                    // its closing bytes would land after the armor footer.
                    encryptedOut.Dispose();
                }
            }
            

            // if ascii armor was applied close the respective stream
            if (asciiArmor)
            {
                // The armored stream is closed last, once every inner layer has written its data.
                BC.BaseLib.CloseAsciiStream(_out);
            }
        }

        private void InternalSignAndEncryptStream(Stream inputStream, string embeddedFileName, Stream privateKeyStream, string password, string pbePassword, Stream[] publicKeyStreams, Stream outputStream, DateTime accessTime, bool armor, bool withIntegrityCheck)
        {
            // This overload passes false for writePgpMarker, so no marker packet is written.
            InternalSignAndEncryptStream(inputStream, embeddedFileName, privateKeyStream, password, pbePassword, publicKeyStreams, outputStream, accessTime, armor, withIntegrityCheck, false);
        }

        /// <summary>
        /// Sign the literal data from original with the private key and then encrypt it to 
        /// the receipient's public key
        /// </summary>
        /// <param name="inputStream">input</param>
        /// <param name="embeddedFileName">a name of the file, used by the recepient to identify the content</param>
        /// <param name="privateKeyStream">private key of the sender</param>
        /// <param name="password">the password to open the private key</param>
        /// <param name="publicKeyStreams">public key stream for the recepient</param>
        /// <param name="outputStream">output</param>
        /// <param name="armor">if true the output file will be ASCII Armored</param>
        private void InternalSignAndEncryptStream(Stream inputStream, string embeddedFileName, Stream privateKeyStream, string password, string pbePassword, Stream[] publicKeyStreams, Stream outputStream, DateTime accessTime, bool armor, bool withIntegrityCheck, bool writePgpMarker) 
        {
            // Only the last path segment is embedded in the message; for example
            // "C:\data\report.txt" becomes "report.txt".
            embeddedFileName = Path.GetFileName(embeddedFileName);


            // read sender's private key
            PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, password);

            // A version 3 signing key is handed to the V3 path. That path reads the key from a
            // stream, so the key is re-encoded into a MemoryStream, and the method returns before
            // any armor or marker is written here.
            if (secretKey.PublicKey != null && secretKey.PublicKey.Version == 3) {
                InternalSignAndEncryptStreamV3(inputStream, embeddedFileName, new MemoryStream(secretKey.GetEncoded()),
                    password, string.Empty, publicKeyStreams, outputStream, DateTime.UtcNow, armor);
                return;
            }

            PgpSignatureGenerator signatureGenerator = null;

            Stream rawOutputStream = Stream.Null;

            // Ascii Armor (Base64 encoding) will be applied if requested
            if (armor)
            {
                rawOutputStream = outputStream;
                // From here on, outputStream refers to the armoring wrapper and rawOutputStream holds the
                // caller's stream.
                outputStream = new ArmoredOutputStream(rawOutputStream);
                SetAsciiVersionHeader(outputStream);
            }

            // write the PGP Marker ( see http://tools.ietf.org/id/draft-ietf-openpgp-rfc4880bis-09.txt )
            if (writePgpMarker) {
                BcpgOutputStream bcpgOut = new BcpgOutputStream(outputStream);
                writeMarker(bcpgOut);
                bcpgOut.Flush();
            }

            // All recipient keys are read before the generator is built, because the
            // single-recipient preference check needs them.
            PgpPublicKey[] publicKeys = new PgpPublicKey[publicKeyStreams.Length];
            for (int i = 0; i < publicKeyStreams.Length; i++) {
                publicKeys[i] = ReadPublicKeyForEncryption(publicKeyStreams[i]);
            }


            CompressionAlgorithmTag compressionAlgorithm = ParseCompressionAlgorithm(Compression.ToString());
            SymmetricKeyAlgorithmTag cypherAlgorithm = ParseSymmetricAlgorithm(Cypher.ToString());

            // if we have only one recepient, use his preferred algorithms instead of non-std local settings
            if (publicKeys.Length == 1) {
                compressionAlgorithm = PreferredCompression(publicKeys[0]);
                cypherAlgorithm = PreferredCypher(publicKeys[0]);

                // EC/ECDsa keys always use integrity protection
                if (publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.EC) ||
                    publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa)) {
                    // As in InternalEncryptStream, EC and ECDsa recipients force integrity
                    // protection only when there is a single recipient.
                    withIntegrityCheck = true;
                }
            }

            // an generator of the encrypted data
            PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(cypherAlgorithm, withIntegrityCheck, new SecureRandom());

            // if PBE is applied add the PBE Encryption Method Generator
            if (pbePassword != null && !string.Empty.Equals(pbePassword)) {
                // A non-empty pbePassword adds a password-based session key packet next to the
                // public-key packets, so either the password or a recipient's private key can open
                // the message. A null or empty value adds none.
                encryptedDataGenerator.AddMethod(pbePassword.ToCharArray());
            }

            // assign the recepients of the message
            foreach (PgpPublicKey publicKey in publicKeys) {
                encryptedDataGenerator.AddMethod(publicKey);
            }  

            // The encrypted packet is opened only after every encryption method has been added;
            // methods added after Open would not be written into the message.
            Stream encryptedOut = encryptedDataGenerator.Open(outputStream, new Byte[1048576]);

            try {

                // get the sender's private key to sign the message
                PgpPrivateKey privateSigningKey = BC.BaseLib.ExtractPrivateKey(secretKey, password);

                // create a generator for the signature
                signatureGenerator = new PgpSignatureGenerator(secretKey.PublicKey.Algorithm, ParseHashAlgorithm(Hash.ToString()));                
                // A BinaryDocument signature hashes the bytes exactly as read, with no line-ending
                // normalisation.
                signatureGenerator.InitSign(PgpSignature.BinaryDocument, privateSigningKey);


                // add and indentification info
                foreach (string userId in secretKey.PublicKey.GetUserIds())
                {
                    // Only the first user ID of the signing key goes into the hashed subpackets; a
                    // key with no user IDs gets no signer user ID.
                    PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
                    spGen.SetSignerUserId(false, userId);
                    signatureGenerator.SetHashedSubpackets(spGen.Generate());
                    // Just the first one!
                    break;
                }


                // create a generator of the compression algorithm
                PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compressionAlgorithm);

                // create the generator of the literal data
                PgpLiteralDataGenerator literalGenerator = new PgpLiteralDataGenerator();

                Stream literalOut = null;
                Stream compressedOut = null;
                if (CompressionAlgorithmTag.Uncompressed.Equals(compressionAlgorithm)) {
                    // The one-pass header must come before the literal packet, in the same layer
                    // where the signature packet will later be written, so a reader can hash the
                    // data while streaming it.
                    signatureGenerator.GenerateOnePassVersion(false).Encode(encryptedOut);
                    literalOut = literalGenerator.Open(encryptedOut, GetContentType(), embeddedFileName, accessTime, new byte[65536]);
                } else {
                    // The compressed stream is kept in compressedOut because the closing signature
                    // packet must be written into it as well.
                    compressedOut = compressedDataGenerator.Open(encryptedOut);
                    signatureGenerator.GenerateOnePassVersion(false).Encode(compressedOut);
                    literalOut = literalGenerator.Open(compressedOut, GetContentType(), embeddedFileName, accessTime, new Byte[65536]);
                }

                // open the literal data -> the file streams and sign it together
                using (literalOut) {
                    // Each 65536-byte chunk is written and fed to the signature in the same order,
                    // so the hash covers exactly the bytes in the literal packet.
                    Byte[] text = new Byte[65536];
                    int count;
                    while ((count = inputStream.Read(text, 0, text.Length)) > 0) {
                        literalOut.Write(text, 0, count);
                        signatureGenerator.Update(text, 0, count);
                    }
                }

                // The literal packet is closed before the signature is generated, so the signature
                // packet follows it in the stream.
                literalGenerator.Close();

                if ((int)compressionAlgorithm == (int)CompressionAlgorithmTag.Uncompressed) {
                    // The signature packet is written into the same layer as its one-pass header,
                    // directly into the encrypted stream when there is no compression.
                    signatureGenerator.Generate().Encode(encryptedOut);
                } else {
                    signatureGenerator.Generate().Encode(compressedOut);
                    // The flush pushes the signature packet into the compressor before
                    // compressedDataGenerator.Close ends the compressed packet.
                    compressedOut.Flush();
                }

                // close the creators
                compressedDataGenerator.Close();

            } finally {
                if (encryptedOut != null) {
                    // Disposing encryptedOut finishes the encrypted packet; this happens even when
                    // signing fails.
                    encryptedOut.Dispose();
                }
            }

            // Close the encryption stream
            encryptedDataGenerator.Close();



            // if ascii armor was applied close the respective stream
            if (armor)
            {
                // The armor is closed only on the success path, after the encryption layer is
                // complete.
                BC.BaseLib.CloseAsciiStream(outputStream);
            }
        }


        private void InternalSignAndEncryptStreamV3(Stream inputStream, string embeddedFileName, Stream privateKeyStream, string password, 
            string pbePassword, Stream publicKeyStream, Stream outputStream, DateTime accessTime, bool armor)
        {
            // A single recipient stream is wrapped in a one-element array.
            InternalSignAndEncryptStreamV3(inputStream, embeddedFileName, privateKeyStream, password,
               pbePassword, new[]{publicKeyStream}, outputStream, accessTime, armor);
        }

        /// <summary>
        /// Sign the literal data from original with the private key and then encrypt it to 
        /// the receipient's public key
        /// </summary>
        /// <param name="inputStream">input</param>
        /// <param name="embeddedFileName">a name of the file, used by the recepient to identify the content</param>
        /// <param name="privateKeyStream">private key of the sender</param>
        /// <param name="password">the password to open the private key</param>
        /// <param name="publicKeyStreams">public key stream for the recepient</param>
        /// <param name="outputStream">output</param>
        /// <param name="armor">if true the output file will be ASCII Armored</param>
        private void InternalSignAndEncryptStreamV3(Stream inputStream, string embeddedFileName, Stream privateKeyStream, string password,
            string pbePassword, Stream[] publicKeyStreams, Stream outputStream, DateTime accessTime, bool armor)
        {
            // Only the last path segment is embedded in the message, the same as in the version 4
            // path.
            embeddedFileName = Path.GetFileName(embeddedFileName);

            PgpEncryptedDataGenerator encryptedDataGenerator = null;
            PgpCompressedDataGenerator compressedDataGenerator = null;

            PgpSignatureGenerator signatureGenerator = null;

            Stream rawOutputStream = null;

            // Ascii Armor (Base64 encoding) will be applied if requested
            if (armor)
            {
                rawOutputStream = outputStream;
                // From here on, outputStream refers to the armoring wrapper that the outer finally
                // closes.
                outputStream = new ArmoredOutputStream(rawOutputStream);
                SetAsciiVersionHeader(outputStream);
            }

            // Recipient keys are read before the try block, so a failure here never reaches the
            // finally that closes the armor.
            PgpPublicKey[] publicKeys = new PgpPublicKey[publicKeyStreams.Length];
            for (int i = 0; i < publicKeyStreams.Length; i++) {
                publicKeys[i] = ReadPublicKeyForEncryption(publicKeyStreams[i]);
            }

            try {

                CompressionAlgorithmTag compressionAlgorithm = ParseCompressionAlgorithm(Compression.ToString());
                SymmetricKeyAlgorithmTag cypherAlgorithm = ParseSymmetricAlgorithm(Cypher.ToString());

                // if we have only one recepient, use his preferred algorithms instead of non-std local settings
                if (publicKeys.Length == 1) {
                    // One recipient's preferences replace the configured algorithms. Unlike the
                    // version 4 path, there is no EC override here.
                    compressionAlgorithm = PreferredCompression(publicKeys[0]);
                    cypherAlgorithm = PreferredCypher(publicKeys[0]);
                }

                // an generator of the encrypted data
                bool preventIntegrityCheck = false;
                // Integrity protection is always off in this path, whatever the recipients'
                // algorithms.
                encryptedDataGenerator = new PgpEncryptedDataGenerator(cypherAlgorithm, preventIntegrityCheck, new SecureRandom());

                // if PBE is applied add the PBE Encryption Method Generator
                if (pbePassword != null && !String.Empty.Equals(pbePassword)) {
                    // An empty or null pbePassword adds no password-based method.
                    // InternalSignAndEncryptStream always passes string.Empty here.
                    encryptedDataGenerator.AddMethod(pbePassword.ToCharArray());
                }

                // assign the recepients of the message
                foreach (PgpPublicKey publicKey in publicKeys) {
                    encryptedDataGenerator.AddMethod(publicKey);
                }

                // This path opens the encrypted stream with a 65536-byte (64 KiB) buffer, instead
                // of the 1 MiB buffer used elsewhere.
                Stream encryptedOut = encryptedDataGenerator.Open(outputStream, new Byte[65536]);

                try {


                    // create a generator of the compression algorithm
                    compressedDataGenerator = new PgpCompressedDataGenerator(compressionAlgorithm);

                    // read sender's private key
                    PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, password);

                    // get the sender's private key to sign the message
                    PgpPrivateKey privateSigningKey = BC.BaseLib.ExtractPrivateKey(secretKey, password);


                    // create a generator for the signature
                    signatureGenerator = new PgpSignatureGenerator(secretKey.PublicKey.Algorithm, ParseHashAlgorithm(Hash.ToString()));

                    signatureGenerator.InitSign(PgpSignature.BinaryDocument, privateSigningKey);


                    // add and indentification info
                    foreach (string userId in secretKey.PublicKey.GetUserIds()) {
                        PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();
                        spGen.SetSignerUserId(false, userId);
                        signatureGenerator.SetHashedSubpackets(spGen.Generate());
                        // Just the first one!
                        break;
                    }
                    // create the generator of the literal data
                    PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();

                    Stream literalOut = null;
                    Stream compressedOut = null;
                    if (CompressionAlgorithmTag.Uncompressed.Equals(compressionAlgorithm))
                    {
                        // The one-pass header comes before the literal packet, in the layer that
                        // will also receive the signature packet.
                        signatureGenerator.GenerateOnePassVersion(false).Encode(encryptedOut);
                        literalOut = literalDataGenerator.Open(encryptedOut, GetContentType(), embeddedFileName, accessTime, new byte[65536]);
                    }
                    else
                    {
                        compressedOut = compressedDataGenerator.Open(encryptedOut);

                        signatureGenerator.GenerateOnePassVersion(false).Encode(compressedOut);

                        literalOut = literalDataGenerator.Open(compressedOut, GetContentType(), embeddedFileName, accessTime, new byte[65536]);
                    }

                    using (literalOut)
                    {
                        // Each chunk is written to the literal packet and added to the signature
                        // hash in the same order.
                        byte[] text = new byte[65536];
                        int count;
                        while ((count = inputStream.Read(text, 0, text.Length)) > 0)
                        {
                            literalOut.Write(text, 0, count);
                            signatureGenerator.Update(text, 0, count);
                        }
                    }

                    if (signatureGenerator != null)
                    {
                        if ((int) compressionAlgorithm == (int) CompressionAlgorithmTag.Uncompressed)
                        {
                            signatureGenerator.Generate().Encode(encryptedOut);
                        }
                        else
                        {
                            // The signature goes into the compressed layer, next to its one-pass
                            // header.
                            signatureGenerator.Generate().Encode(compressedOut);
                        }
                    }
                    compressedDataGenerator.Close();

                } finally {
                    if (encryptedOut != null) {
                        // The encrypted packet is finished before the outer finally closes the
                        // armor.
                        encryptedOut.Dispose();
                    }
                }

            } finally {
            // if ascii armor was applied close the respective stream
                if (armor) {
                    // Because this is in a finally, the armor is closed even when signing or
                    // encryption fails.
                    BC.BaseLib.CloseAsciiStream(outputStream);
                }
            }
        }


        /// <summary>
        /// Helper method to parse the literal data and write it to a file stream
        /// </summary>
        /// <param name="ld">the literal data</param>
        /// <param name="fOut">the file where the data will be written</param>
        /// <returns>the name of the embedded literal data</returns>
        private String ParseLiteralData(PgpLiteralData ld, Stream fOut)
        {
            // The embedded name is logged exactly as it appears in the message, path and all.
            Debug("Decrypted file original name is {0}", ld.FileName);
            String literalDataFileName = ld.FileName;
            Stream ldInput = ld.GetInputStream();
            
            // With no target stream, the file is created in the current working directory under
            // the embedded name with any path removed, and closed when the data is written.
            Stream createdOut = null;
            if (fOut == null) fOut = createdOut = File.Create(Path.GetFileName(literalDataFileName));

            Byte[] buffer = new Byte[1048576];
            int count;
            // Data is copied in 1 MiB chunks until Read returns 0.
            using (createdOut)
            {
                while ((count = ldInput.Read(buffer, 0, buffer.Length)) > 0)
                {
                    fOut.Write(buffer, 0, count);
                }
            }
            return literalDataFileName;
        }

        /// <summary>
        /// Helper method to parse the literal data and write it to a file stream, or if the
        /// file is .tar then extract the content and return the list of files
        /// </summary>
        /// <param name="ld">the literal data</param>
        /// <param name="signature">the associated signature packet</param>
        /// <param name="folderName">the folder where all files will be extracted for .tar, or the file that will be used as a target</param>
        /// <returns>list of the newly created files</returns>
        private string[] ParseLiteralDataTo(PgpLiteralData ld, PgpOnePassSignature signature, string folderName)
        {
            String literalDataFileName = ld.FileName;

            // The .tar check on the embedded name ignores case, so "DATA.Tar" is extracted as
            // well.
            if (literalDataFileName.ToUpper().EndsWith(".TAR"))
            {
                CalvoRia.Tar.TarReader tr = new CalvoRia.Tar.TarReader(ld.GetInputStream());
                // For a tar archive, the returned list is whatever TarReader.ExtractAll reports
                // for folderName.
                return tr.ExtractAll(folderName);
            } else {
                // Stripping the path keeps the output inside folderName, whatever directories the
                // embedded name contains.
                string outputFileName = Path.Combine(folderName, Path.GetFileName(literalDataFileName));
                using (Stream fOut = File.Create(outputFileName)) {
                    // Data goes through the overload that updates the one-pass signature, so the
                    // caller can verify afterwards.
                    ParseLiteralData(ld, signature, fOut);
                    return new[]{outputFileName};
                }
            }
        }


        /// <summary>
        /// Helper method to parse the literal data and write it to a file stream
        /// </summary>
        /// <param name="ld">the literal data</param>
        /// <param name="ops">the associated signature</param>
        /// <param name="fOut">the file where the data will be written</param>
        /// <returns>the name of the embedded literal data</returns>
        private String ParseLiteralData(PgpLiteralData ld, PgpOnePassSignature ops, Stream fOut)
        {
            String literalDataFileName = ld.FileName;
            Stream ldInput = ld.GetInputStream();

            // With no target stream, a file is created in the current directory under the stripped
            // embedded name, and closed when the data is written.
            Stream createdOut = null;
            if (fOut == null) fOut = createdOut = new FileStream(Path.GetFileName(literalDataFileName), FileMode.Create);

            Byte[] buffer = new Byte[1048576];
            int count;
            using (createdOut)
            {
                while ((count = ldInput.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // if an signature is associated with the data, update the signature info with the data
                    if (ops != null) ops.Update(buffer, 0, count);
                    // Data is written after it has been added to the hash, so the output matches what
                    // was verified.
                    fOut.Write(buffer, 0, count);
                }
            }
            return literalDataFileName;
        }

        
        private string ParseLiteralDataVersion3(PgpLiteralData ld, PgpSignature signature, Stream outputStream)
        {
            String literalDataFileName = ld.FileName;
            Stream inputStream = ld.GetInputStream();

            // The literal input stream is disposed here, but outputStream belongs to the caller.
            using (inputStream) {
                Byte[] buffer = new Byte[1048576];
                int count;
                while ((count = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // if an signature is associated with the data, update the signature info with the data
                    if (signature != null)
                        signature.Update(buffer, 0, count);
                    // The version 3 signature is updated with the same bytes, in the same order,
                    // as they are written out.
                    outputStream.Write(buffer, 0, count);
                }
            }
            return literalDataFileName;
        }

        private string[] ParseLiteralDataVersion3To(PgpLiteralData ld, PgpSignature signature, string folderName)
        {
            String literalDataFileName = ld.FileName;

            if (literalDataFileName.ToUpper().EndsWith(".TAR"))
            {
                CalvoRia.Tar.TarReader tr = new CalvoRia.Tar.TarReader(ld.GetInputStream());
                // A tar entry is extracted into folderName by name, case-insensitively, as in the
                // version 4 path.
                return tr.ExtractAll(folderName);
            } else {
                string outputFileName = Path.Combine(folderName, Path.GetFileName(literalDataFileName));
                using (Stream fOut = File.Create(outputFileName)) {
                    // The using block closes the created file even when copying throws.
                    ParseLiteralDataVersion3(ld, signature, fOut);
                    return new[]{outputFileName};
                }
            }
        }


        /// <summary>
        /// Process a PGP Compressed Data packet and parse the content. If signature is present 
        /// attempts to verify it, assuming that public key stream is provided.
        /// </summary>
        /// <param name="message">the PGP Compressed Data</param>
        /// <param name="verifySignature">verify signature</param>
        /// <param name="publicKeyStream">the public key of the signer (maybe null)</param>
        /// <param name="outputFileStream">the output stream</param>
        /// <returns>the embedded file name for the literal data</returns>
        private String ParseCompressedData(PgpCompressedData message, Boolean verifySignature, out Boolean hasSignature, KeyStore keyStore, Stream publicKeyStream, Stream outputFileStream)
        {
            Debug("Decrypted data compression algorithm is {0}", message.Algorithm.ToString());
            hasSignature = false;
            
            // The first packet inside the compressed data decides the format: plain literal data,
            // one-pass signed, or version 3 signed.
            PgpObjectFactory onePassFactory = new PgpObjectFactory(message.GetDataStream());
            Object x = onePassFactory.NextPgpObject();
            if (x is PgpLiteralData)
            {
                Debug("Found literal packet");
                return ParseLiteralData((PgpLiteralData)x, outputFileStream);
            }
            else
                if (x is PgpOnePassSignatureList)
                {
                    Debug("Found signature");
                    // hasSignature is set as soon as a signature list is seen, whether or not it
                    // is verified.
                    hasSignature = true;
                    
                    if (verifySignature)
                    {
                        return ParseSignedData((PgpOnePassSignatureList)x, onePassFactory, keyStore, publicKeyStream, outputFileStream);
                    }
                    else
                    {
                        // Passing null for both key sources makes ParseSignedData skip
                        // verification but still write the content.
                        return ParseSignedData((PgpOnePassSignatureList)x, onePassFactory, null, null, outputFileStream);
                    }
                }
                else
                    if (x is PgpSignatureList)
                    {
                        Debug("Found signature version 3");
                        hasSignature = true;
                        if (verifySignature)
                        {
                            // Version 3 messages carry the signature list before the literal data,
                            // so they use a separate parser.
                            return ParseSignedDataVersion3((PgpSignatureList)x, onePassFactory, keyStore, publicKeyStream, outputFileStream);
                        }
                        else
                        {
                            return ParseSignedDataVersion3((PgpSignatureList)x, onePassFactory, null, null, outputFileStream);
                        }
                    }
                    else
                    {
                        // Any other first packet, including null at end of stream, is rejected.
                        throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Unknown message format: " + x);
                    }
        }

        /// <summary>
        /// Process a PGP Compressed Data packet and parse the content. If signature is present 
        /// attempts to verify it, assuming that public key stream is provided.
        /// </summary>
        /// <param name="message">the PGP Compressed Data</param>
        /// <param name="verifySignature">verify signature</param>
        /// <param name="publicKeyStream">the public key of the signer (maybe null)</param>
        /// <param name="outputFolderName">the folder that will store the output file</param>
        /// <returns>the embedded file name for the literal data</returns>
        private String[] ParseCompressedDataTo(PgpCompressedData message, Boolean verifySignature, KeyStore keyStore, Stream publicKeyStream, string outputFolderName)
        {
            
            PgpObjectFactory onePassFactory = new PgpObjectFactory(message.GetDataStream());
            Object x = onePassFactory.NextPgpObject();
            if (x is PgpLiteralData)
            {
                // Unsigned literal data is written with no signature to update.
                return ParseLiteralDataTo((PgpLiteralData)x, null, outputFolderName);
            }
            else
                if (x is PgpOnePassSignatureList)
                {
                    if (verifySignature)
                    {
                        return ParseSignedDataTo((PgpOnePassSignatureList)x, onePassFactory, keyStore, publicKeyStream, outputFolderName);
                    }
                    else
                    {
                        // Passing null key sources writes the content without checking the
                        // signature.
                        return ParseSignedDataTo((PgpOnePassSignatureList)x, onePassFactory, null, null, outputFolderName);
                    }
                }
                else
                    if (x is PgpSignatureList)
                    {
                        if (verifySignature)
                        {
                            return ParseSignedDataVersion3To((PgpSignatureList)x, onePassFactory, keyStore, publicKeyStream, outputFolderName);
                        }
                        else
                        {
                            return ParseSignedDataVersion3To((PgpSignatureList)x, onePassFactory, null, null, outputFolderName);
                        }
                    }
                    else
                    {
                        // Any other first packet, including null, is rejected.
                        throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Unknown message format: " + x);
                    }
        }
        



        /// <summary>
        /// Helper method to parse signed data
        /// </summary>
        /// <param name="onePassList">the list of signatures</param>
        /// <param name="factory">the factory that manages the signed packets stream</param>
        /// <param name="keyStore">the key store holding the public key of the signer (maybe null)</param>
        /// <param name="publicKeyStream">the public key of the signer (maybe null)</param>
        /// <returns>the name of the literal date that was parsed</returns>
        private String ParseSignedData(PgpOnePassSignatureList onePassList, PgpObjectFactory factory, KeyStore keyStore, Stream publicKeyStream, Stream outputFileStream)
        {
            // extract the signature 
            PgpOnePassSignature ops = null;

            PgpPublicKey signerPublicKey = null;
            // A signer key is looked up only when some key source is given; publicKeyStream takes
            // precedence over keyStore.
            if ((publicKeyStream != null) || (keyStore != null))
            {
                // The loop stops at the first one-pass entry whose key is found. If none is found,
                // ops is left as the last entry tried.
                for (int i = 0; i != onePassList.Count; i++)
                {
                    ops = onePassList[i];

                    if (publicKeyStream != null) {
                        // Each call reads from the same publicKeyStream, so every attempt after
                        // the first starts where the previous read stopped.
                        signerPublicKey = ReadPublicVerificationKey(publicKeyStream, ops.KeyId);
                    } else {
                        signerPublicKey = ReadPublicVerificationKey(keyStore, ops.KeyId);
                    }

                    if (signerPublicKey != null)
                    {
                        Debug("Signed with key {0}", KeyPairInformation.KeyIdToHex(signerPublicKey.KeyId));
                        break;
                    }
                    else
                    {
                        Debug("Signed with unknown key {0}", KeyPairInformation.KeyIdToHex(ops.KeyId));
                    }
                }

                if (signerPublicKey != null)
                {
                    // initialize the signature verification
                    ops.InitVerify(signerPublicKey);
                }
            }

            // extract the embedded PGP Literal Data packet
            Object message = factory.NextPgpObject();
            // The literal data packet must come directly after the one-pass list; anything else
            // throws.
            String literalDataFileName = "";

            // parse the message and perform the verification if applicable
            if (message is PgpLiteralData)
            {
                // Data is hashed only when a signer key was found; otherwise it is written with no
                // hashing.
                if (signerPublicKey != null)
                {
                    literalDataFileName = ParseLiteralData((PgpLiteralData)message, ops, outputFileStream);
                }
                else
                {
                    literalDataFileName = ParseLiteralData((PgpLiteralData)message, outputFileStream);
                }
            }
            else
            {
                throw new PGPException("Unknown message format: " + message);
            }


            // if the verification was required, check the authenticity of the signature
            if ((publicKeyStream != null) || (keyStore != null))
            {
                // check if the public key was found
                if (signerPublicKey == null)
                {
                    // This check comes after the content has been written, so output exists even
                    // when this exception is thrown.
                    Debug("The signature of the message does not correspond to the provided public key.");
                    throw new SignatureException("The signature of the message does not correspond to the provided public key.");
                }

                // extract the message and the signature packet
                object message2 = factory.NextPgpObject();

                // check if the signature was verified
                if ((message2 != null) && (ops != null))
                {
                    // extract the signature packet
                    var signature = (PgpSignatureList)message2;

                    // verify the signature
                    if (!ops.Verify(signature[0]))
                    {
                        Debug("The signature of the message did not passed verification.");
                        throw new SignatureException("The signature of the message did not passed verification.");
                    }
                }   

                if (message2 == null)
                {
                    Debug("The signature of the message did not passed verification.");
                    throw new SignatureException("The signature of the message did not passed verification.");
                }
            }
            // Verification happens only after all data has been read, because the signature packet
            // follows the literal data.
            return literalDataFileName;

        }


        /// <summary>
        /// Helper method to parse signed data
        /// </summary>
        /// <param name="onePassList">the list of signatures</param>
        /// <param name="factory">the factory that manages the signed packets stream</param>
        /// <param name="keyStore">the key store holding the public key of the signer (maybe null)</param>
        /// <param name="publicKeyStream">the public key of the signer (maybe null)</param>
        /// <returns>the names of the literal date that were written to the output folder</returns>
        private String[] ParseSignedDataTo(PgpOnePassSignatureList onePassList, PgpObjectFactory factory, KeyStore keyStore, Stream publicKeyStream, string outputFolderName)
        {
            // extract the signature 
            PgpOnePassSignature ops = null;

            PgpPublicKey signerPublicKey = null;
            if ((publicKeyStream != null) || (keyStore != null))
            {
                // The first one-pass entry whose key is found wins, as in ParseSignedData.
                for (int i = 0; i != onePassList.Count; i++)
                {
                    ops = onePassList[i];

                    if (publicKeyStream != null) {
                        signerPublicKey = ReadPublicVerificationKey(publicKeyStream, ops.KeyId);
                    } else {
                        signerPublicKey = ReadPublicVerificationKey(keyStore, ops.KeyId);
                    }

                    if (signerPublicKey != null)
                    {
                        break;
                    }
                }

                if (signerPublicKey != null)
                {
                    // initialize the signature verification
                    ops.InitVerify(signerPublicKey);
                }
            }

            // extract the embedded PGP Literal Data packet
            Object message = factory.NextPgpObject();

            // parse the message and perform the verification if applicable
            string[] literalDataFileNames = new string[0];
            if (message is PgpLiteralData)
            {
                if (signerPublicKey != null)
                {
                    // The chosen one-pass entry is passed on, so regular files update the hash
                    // while being written.
                    literalDataFileNames = ParseLiteralDataTo((PgpLiteralData)message, ops, outputFolderName);
                }
                else
                {
                    literalDataFileNames = ParseLiteralDataTo((PgpLiteralData)message, null, outputFolderName);
                }
            }
            else
            {
                throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Unknown message format: " + message);
            }


            // if the verification was required, check the authenticity of the signature
            if ((publicKeyStream != null) || (keyStore != null))
            {
                // check if the public key was found
                if (signerPublicKey == null)
                {
                    // This check comes after files have been created in the output folder, so they
                    // remain when it throws.
                    Debug("The signature of the message does not correspond to the provided public key.");
                    throw new SignatureException("The signature of the message does not correspond to the provided public key.");
                }

                // extract the message and the signature packet
                object message2 = factory.NextPgpObject();

                // check if the signature was verified
                if ((message2 != null) && (ops != null))
                {
                    // extract the signature packet
                    var signature = (PgpSignatureList)message2;

                    // verify the signature
                    if (!ops.Verify(signature[0]))
                    {
                        Debug("The signature of the message did not passed verification.");
                        throw new SignatureException("The signature of the message did not passed verification.");
                    }
                }

                if (message2 == null)
                {
                    Debug("The signature of the message did not passed verification.");
                    throw new SignatureException("The signature of the message did not passed verification.");
                }
            }
            // The list holds the extracted tar entries or the single output file path.
            return literalDataFileNames;



        }



        private string ParseSignedDataVersion3(PgpSignatureList signatureList, PgpObjectFactory factory, KeyStore keyStore, Stream publicKeyStream, Stream outputFileStream)
        {
            PgpSignature signature = null;

            PgpPublicKey signerPublicKey = null;
            if ((publicKeyStream != null) || (keyStore != null))
            {
                for (int i = 0; i < signatureList.Count; i++)
                {
                    signature = signatureList[i];
                    // Only binary, canonical text and default certification signature types are
                    // considered; all others are skipped.
                    if (signature.SignatureType == PgpSignature.BinaryDocument ||
                        signature.SignatureType == PgpSignature.CanonicalTextDocument ||
                        signature.SignatureType == PgpSignature.DefaultCertification)
                    {

                        if (publicKeyStream != null) {
                            // Every lookup reads from the same publicKeyStream.
                            signerPublicKey = ReadPublicVerificationKey(publicKeyStream, signature.KeyId);
                        } else {
                            signerPublicKey = ReadPublicVerificationKey(keyStore, signature.KeyId);
                        }


                        if (signerPublicKey != null)
                        {
                            Debug("Message signed with Key Id {0}", KeyPairInformation.KeyIdToHex(signerPublicKey.KeyId));
                            break;
                        }
                        else
                        {
                            Debug("Message signed with Unknown Key Id {0}", KeyPairInformation.KeyIdToHex(signature.KeyId));
                        }
                    }
                }

                // If no key was found, signature still refers to the last entry examined but is
                // not initialised.
                if (signerPublicKey != null)
                {
                    // initialize the signature verification
                    signature.InitVerify(signerPublicKey);
                }
            }

            // extract the embedded PGP Literal Data packet
            Object message = factory.NextPgpObject();
            string literalDataFileName = "";

            // parse the message and perform the verification if applicable
            if (message is PgpLiteralData)
            {
                if (signerPublicKey != null)
                {
                    // The signature is initialised before the data is streamed, so Update sees
                    // every literal byte.
                    literalDataFileName = ParseLiteralDataVersion3((PgpLiteralData)message, signature, outputFileStream);
                }
                else
                {
                    literalDataFileName = ParseLiteralDataVersion3((PgpLiteralData)message, null, outputFileStream);
                }
            }
            else
            {
                throw new CalvoRia.Pgp.Exceptions.NonPGPDataException("Unknown message format: " + message);
            }


            // if the verification was required, check the authenticity of the signature
            if ((publicKeyStream != null) || (keyStore != null))
            {
                // check if the public key was found
                if (signerPublicKey == null)
                {
                    // As in the version 4 parser, this check comes after the output has been
                    // written.
                    Debug("The signature of the message does not correspond to the provided public key.");
                    throw new SignatureException("The signature of the message does not correspond to the provided public key.");
                }

                // check if the signature was verified
                if (!signature.Verify())
                {
                    // Verify uses the hash built up while the literal data was copied; no separate
                    // signature packet is read here.
                    Debug("The signature of the message did not passed verification.");
                    throw new SignatureException("The signature of the message did not passed verification.");
                }
            }
            return literalDataFileName;

        }
        
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using CalvoRia.BC;
using CalvoRia.Pgp;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp.Logging;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Primary class for performing PGP operations. Create on instance of this class and use for operations like encrypt/decrypt/sign/verify
    /// </summary>
    public partial class PGPLib
    {
        private static bool nagged = false;

        /// <summary>
        /// Returns the first key flagged as a signing key, scanning key rings and then the keys
        /// inside each ring in bundle order. Both loops stop as soon as one is found, so later
        /// signing keys are never considered.
        /// </summary>
        internal static PgpSecretKey ReadSigningSecretKey(System.IO.Stream inStream, string password)
        {
            var bundle = BaseLib.CreatePgpSecretKeyRingBundle(inStream, password);

            PgpSecretKey secretKey = null;

            // we just loop through the collection till we find a key suitable for encryption, in the real
            // world you would probably want to be a bit smarter about this.
            // iterate through the key rings.
            var it = bundle.GetKeyRings().GetEnumerator();
            while (secretKey == null && it.MoveNext())
            {
                var kRing = (PgpSecretKeyRing)it.Current;
                var kIt = kRing.GetSecretKeys().GetEnumerator();
                while (secretKey == null && kIt.MoveNext())
                {
                    var k = (PgpSecretKey)kIt.Current;
                    if (k.IsSigningKey)
                    {
                        secretKey = k;
                    }
                }
            }

            // An empty bundle, or one that holds only encryption keys, ends up here and raises
            // WrongPrivateKeyException instead of returning null.
            if (secretKey == null)
            {
                throw new WrongPrivateKeyException("Can't find signing key in key ring.");
            }

            return secretKey;
        }



        /// <summary>
        /// Writes out the contents of the provided input file in raw/binary format to the provided OutputStream
        /// </summary>
        /// <param name="outputstream">the resultant data of this operation will be stored here</param>
        /// <param name="fileMode">the literal data format character</param>
        /// <param name="fileinputstream">the data from this stream will be fetched and written out</param>
        /// <param name="fileName">the filename of the resultant file data in JAVA unicode encoding</param>
        /// <param name="fileLength">the length of the data from the provided fileinputstream parameter</param>
        /// <param name="lastModified">the timestamp of the file modification that will be used when writing out the data to the provided outputstream</param>
        private void WriteFileToLiteralData(System.IO.Stream outputstream, char fileMode, System.IO.Stream fileinputstream, string fileName, long fileLength, DateTime lastModified)
        {
            var literalDataGenerator = new PgpLiteralDataGenerator();
            // The length given here is written into the literal data header, so fileLength must
            // match the number of bytes PipeAll copies from fileinputstream.
            var pOut = literalDataGenerator.Open(outputstream, fileMode, fileName, fileLength, lastModified);
            try
            {
                BaseLib.PipeAll(fileinputstream, pOut);
            }
            finally //close streams
            {
                // Disposing the literal stream finishes the literal packet, while the caller still
                // owns outputstream and fileinputstream.
                pOut?.Dispose();
            }
        }

        /// <summary>
        /// Writes out the contents of the provided input file in raw/binary format to the provided OutputStream
        /// </summary>
        /// <param name="outputstream">the resultant data of this operation will be stored here</param>
        /// <param name="fileMode">the literal data format character</param>
        /// <param name="fileinputstream">the data from this stream will be fetched and written out</param>
        /// <param name="fileName">the filename of the resultant file data in JAVA unicode encoding</param>
        /// <param name="lastModified">the timestamp of the file modification that will be used when writing out the data to the provided outputstream</param>
        private void WriteFileToLiteralDataUnlimited(System.IO.Stream outputstream, char fileMode, System.IO.Stream fileinputstream, string fileName, DateTime lastModified)
        {
            var literalDataGenerator = new PgpLiteralDataGenerator();
            // The buffer form of Open writes the literal packet in partial-length chunks, so the
            // total size does not need to be known in advance. The chunk buffer is 1 << 20 =
            // 1,048,576 bytes.
            var pOut = literalDataGenerator.Open(outputstream, fileMode, fileName, lastModified, new byte[1 << 20]);
            try
            {
                var buf = new byte[1 << 20];
                int len;
                // Read returns 0 only at the end of the stream, so the loop copies up to 1 MiB per
                // pass until the input is drained.
                while ((len = fileinputstream.Read(buf, 0, buf.Length)) > 0)
                {
                    pOut.Write(buf, 0, len);
                }
                if (literalDataGenerator != null) literalDataGenerator.Close();
            }
            finally //close streams
            {
                pOut?.Dispose();
            }
        }

        private Stream createPublicRingStream(KeyStore keyStore, string userId)
        {
            Stream stream;
            //build a public/private key ring bundle

            var publicKeysWithUserId = keyStore.GetPublicKeysWithUserId(userId);

            // The key store returns the matching public keys as raw bytes, and the stream wraps
            // them so they can be parsed as a key ring bundle.
            stream = new MemoryStream(publicKeysWithUserId);

            return stream;
        }

        private Stream createPublicRingStream(KeyStore keyStore, long keyId)
        {
            Stream stream;
            //build a public/private key ring bundle
            var publicKeyWithKeyId = keyStore.GetPublicKeyWithKeyId(keyId);

            stream = new MemoryStream(publicKeyWithKeyId);

            return stream;
        }

        internal Stream createPrivateRingStream(KeyStore keyStore, string userId)
        {
            Stream stream;

            var secretKeysWithUserId = keyStore.GetSecretKeysWithUserId(userId);

            stream = new MemoryStream(secretKeysWithUserId);
            return stream;

        }

        internal Stream createPrivateRingStream(KeyStore keyStore, long keyId)
        {
            Stream stream;

            var secretKeysWithUserId = keyStore.GetSecretKeyWithKeyId(keyId);

            stream = new MemoryStream(secretKeysWithUserId);
            return stream;

        }

        /// <summary>
        /// Takes ownership of file and closes it when done. Only the first memory.Length bytes of
        /// the buffer are written, because GetBuffer can return spare capacity past the data.
        /// </summary>
        private void MemoryStreamToFile(System.IO.Stream file, MemoryStream memory)
        {
            using(System.IO.Stream outputFile = file)
            {
                byte[] sourceBytes = memory.GetBuffer();
                long len = memory.Length;
                int pos = 0;
                var buffer = new byte[1 << 16];
                while (len > 0)
                {
                    int chunkLength;
                    // Copies in slices of at most 1 << 16 = 65,536 bytes. For example, a 150,000
                    // byte stream is written as 65,536 + 65,536 + 18,928.
                    if (len > 1 << 16)
                    {
                        chunkLength = 1 << 16;
                    }
                    else
                    {
                        chunkLength = (int)len;
                    }
                    Array.Copy(sourceBytes, pos, buffer, 0, chunkLength);
                    outputFile.Write(buffer, 0, chunkLength);
                    len -= chunkLength;
                    pos += chunkLength;
                }
                outputFile.Flush();
                outputFile.Close();
            }
        }

        private static void WriteFileToLiteralData(Stream outputStream, char fileType, FileInfo file)
        {
            Stream input = file.OpenRead();

            // The file name, length and last write time of the FileInfo become the literal packet
            // header, so the file must not change between OpenRead and the end of the copy.
            Stream dataOut = new PgpLiteralDataGenerator().Open(
                    outputStream,
                    fileType, file.Name, file.Length, file.LastWriteTime);

            BaseLib.PipeAll(input, dataOut);
            input.Close();
            dataOut.Close();

        }



        /// <summary>
        /// Picks the cipher from the first signature in the ring that lists defined symmetric
        /// preferences. Once one is found, the signatures of later keys are not examined.
        /// </summary>
        internal SymmetricKeyAlgorithmTag PreferredCypher(PgpPublicKeyRing encKeyRing)
        {
            SymmetricKeyAlgorithmTag configuredCypher = ParseSymmetricAlgorithm(Cypher.ToString());
            SymmetricKeyAlgorithmTag recipientCypher = SymmetricKeyAlgorithmTag.Null;

            // take all PGP key rings for an encryption key
            // get each signature from the key ring
            // get the HashedSubPackets

            for (IEnumerator keys = encKeyRing.GetPublicKeys().GetEnumerator(); keys.MoveNext(); )
            {
                var key = (PgpPublicKey)keys.Current;
                IEnumerator signatures = key.GetSignatures().GetEnumerator();
                // The loop stops after the first signature that yields a defined algorithm, and
                // Null (0) means nothing has been found yet.
                while (recipientCypher == 0 && signatures.MoveNext())
                {
                    var signature = (PgpSignature)signatures.Current;

                    if (signature.GetHashedSubPackets() != null && signature.GetHashedSubPackets().GetPreferredSymmetricAlgorithms() != null)
                    {
                        int[] prefAlgs = signature.GetHashedSubPackets().GetPreferredSymmetricAlgorithms();
                        // for each algorithm we have 
                        for (int i = 0; i < prefAlgs.Length; i++)
                        {
                            int p = prefAlgs[i];
                            // if it's defined take it
                            if (Enum.IsDefined(typeof(SymmetricKeyAlgorithmTag), p))
                            {
                                // Only the first defined entry is kept, so the recipient's top
                                // listed cipher wins even when the configured Cypher appears later
                                // in the list.
                                if (recipientCypher == 0)
                                    recipientCypher = (SymmetricKeyAlgorithmTag)p;
                            }
                            if (configuredCypher.Equals(recipientCypher))
                            {
                                break;
                            }
                        }
                    }


                }
            }
            // The fallback applies only when no signature carried a usable preference: version 3
            // keys get IDEA, and all other keys get the configured Cypher.
            if (recipientCypher == 0)
            {	// if no algorithm was defined by the receiver, 
                // use the default one given to us from the constructor
                if (encKeyRing.GetPublicKey().Version == 3)
                {
                    recipientCypher = SymmetricKeyAlgorithmTag.Idea;
                }
                else
                {
                    recipientCypher = configuredCypher;
                }
            }

            return recipientCypher;
        }

        /// <summary>
        /// Single-key variant of the cipher choice, which also has an EC fallback to AES-256.
        /// </summary>
        internal SymmetricKeyAlgorithmTag PreferredCypher(PgpPublicKey encKey)
        {
            SymmetricKeyAlgorithmTag configuredCypher = ParseSymmetricAlgorithm(Cypher.ToString());

            SymmetricKeyAlgorithmTag recipientCypher = SymmetricKeyAlgorithmTag.Null;

            // take all PGP key rings for an encryption key
            // get each signature from the key ring
            // get the HashedSubPackets
            IEnumerator signatures = encKey.GetSignatures().GetEnumerator();
            while (recipientCypher == 0 && signatures.MoveNext())
            {
                var signature = (PgpSignature)signatures.Current;

                if (signature.GetHashedSubPackets() != null && signature.GetHashedSubPackets().GetPreferredSymmetricAlgorithms() != null)
                {
                    int[] prefAlgs = signature.GetHashedSubPackets().GetPreferredSymmetricAlgorithms();

                    // for each algorithm we have 
                    for (int i = 0; i < prefAlgs.Length; i++)
                    {

                        int p = prefAlgs[i];

                        // if it's defined take it
                        if (Enum.IsDefined(typeof(SymmetricKeyAlgorithmTag), p))
                        {
                            // Unlike the ring variant, each defined entry overwrites the previous
                            // one. The result is the configured Cypher if it appears in the list,
                            // otherwise the last defined entry.
                            recipientCypher = (SymmetricKeyAlgorithmTag)p;
                        }

                        if (configuredCypher.Equals(recipientCypher))
                        {
                            break;
                        }
                    }
                }
            }

            if (recipientCypher == 0)
            {	// if no algorithm was defined by the receiver, 
                // use the default one given to us from the constructor
                if (encKey.Version == 3)
                {
                    recipientCypher = SymmetricKeyAlgorithmTag.Idea;
                }
                else if (encKey.Algorithm == PublicKeyAlgorithmTag.EC)
                {
                    recipientCypher = SymmetricKeyAlgorithmTag.Aes256;
                }
                else
                {
                    recipientCypher = configuredCypher;
                }
            }

            return recipientCypher;
        }

        /// <summary>
        /// Returns the configured Hash if the key's first signature with defined hash preferences
        /// lists it, otherwise the last defined entry in that list. -1 marks "not found" because it
        /// is never a valid tag.
        /// </summary>
        private HashAlgorithmTag PreferredHash(PgpPublicKey encKey)
        {
            var configuredHash = ParseHashAlgorithm(Hash.ToString());
            var recipientHash = -1;

            IEnumerator signatures = encKey.GetSignatures().GetEnumerator();
            while (recipientHash == -1 && signatures.MoveNext())
            {
                var signature = (PgpSignature)signatures.Current;

                if (signature.GetHashedSubPackets() != null && signature.GetHashedSubPackets().GetPreferredHashAlgorithms() != null)
                {
                    int[] prefAlgs = signature.GetHashedSubPackets().GetPreferredHashAlgorithms();

                    // for each algorithm we have 
                    for (int i = 0; i < prefAlgs.Length; i++)
                    {

                        int p = prefAlgs[i];

                        // if it's defined take it
                        if (Enum.IsDefined(typeof(HashAlgorithmTag), p))
                        {
                            recipientHash = p;
                        }

                        if ((int)configuredHash == recipientHash)
                        {
                            break;
                        }
                    }
                }
            }

            if (recipientHash == -1)
            {	// if no algorithm was defined by the receiver, 
                // NOTE: do not force the hash algorithm usage since it should work and the preference is just a recommendation not a must

                if (encKey.Algorithm == PublicKeyAlgorithmTag.ECDsa)
                {
                    // default fot ECDsa signature
                    return HashAlgorithmTag.Sha512;
                }
                else
                {
                    return configuredHash;
                }
            }

            return (HashAlgorithmTag)recipientHash;
        }
        /// <summary>
        /// Same selection rule as PreferredHash, applied to compression across all keys of the
        /// ring. The result is the configured Compression if it is listed, otherwise the last
        /// defined entry.
        /// </summary>
        internal CompressionAlgorithmTag PreferredCompression(PgpPublicKeyRing encKeyRing)
        {
            CompressionAlgorithmTag configuredCompression = ParseCompressionAlgorithm(Compression.ToString());

            int recipientCompression = -1;

            // take all PGP key rings for an encryption key
            // get each signature from the key ring
            // get the HashedSubPackets
            for (IEnumerator keys = encKeyRing.GetPublicKeys().GetEnumerator(); keys.MoveNext(); )
            {
                var key = (PgpPublicKey)keys.Current;
                IEnumerator signatures = key.GetSignatures().GetEnumerator();
                while (recipientCompression == -1 && signatures.MoveNext())
                {
                    var signature = (PgpSignature)signatures.Current;

                    if (signature.GetHashedSubPackets() != null && signature.GetHashedSubPackets().GetPreferredCompressionAlgorithms() != null)
                    {
                        int[] prefAlgs = signature.GetHashedSubPackets().GetPreferredCompressionAlgorithms();
                        // for each algorithm we have 
                        for (int i = 0; i < prefAlgs.Length; i++)
                        {
                            int p = prefAlgs[i];

                            // if it's defined take it
                            if (Enum.IsDefined(typeof(CompressionAlgorithmTag), p))
                            {
                                recipientCompression = p;
                            }

                            // Stopping on a match keeps the configured algorithm from being
                            // overwritten by later entries in the list.
                            if ((int)configuredCompression == recipientCompression)
                            {
                                break;
                            }
                        }
                    }


                }
            }
            // -1 means no key in the ring offered a defined compression preference, so the
            // configured Compression is used.
            if (recipientCompression == -1)
            {	// if no algorithm was defined by the receiver, 
                // use the default one
                recipientCompression = (int)configuredCompression;
            }

            return (CompressionAlgorithmTag)recipientCompression;
        }

        /// <summary>
        /// Same rule as the ring variant, limited to the signatures of a single key.
        /// </summary>
        internal CompressionAlgorithmTag PreferredCompression(PgpPublicKey encKey)
        {
            CompressionAlgorithmTag configuredCompression = ParseCompressionAlgorithm(Compression.ToString());

            int recipientCompression = -1;

            // take all PGP key rings for an encryption key
            // get each signature from the key ring
            // get the HashedSubPackets
            IEnumerator signatures = encKey.GetSignatures().GetEnumerator();
            while (recipientCompression == -1 && signatures.MoveNext())
            {
                var signature = (PgpSignature)signatures.Current;

                if (signature.GetHashedSubPackets() != null && signature.GetHashedSubPackets().GetPreferredCompressionAlgorithms() != null)
                {
                    int[] prefAlgs = signature.GetHashedSubPackets().GetPreferredCompressionAlgorithms();
                    // for each algorithm we have 
                    for (int i = 0; i < prefAlgs.Length; i++)
                    {
                        int p = prefAlgs[i];

                        // if it's defined take it
                        if (Enum.IsDefined(typeof(CompressionAlgorithmTag), p))
                        {
                            recipientCompression = p;
                        }

                        if ((int)configuredCompression == recipientCompression)
                        {
                            break;
                        }
                    }
                }
            }
            if (recipientCompression == -1)
            {	// if no algorithm was defined by the receiver, 
                // use the default one
                recipientCompression = (int)configuredCompression;
            }

            return (CompressionAlgorithmTag)recipientCompression;
        }

        // this method is used to add the PRG header to the bcpgOutputStream
        // otherwise if it's not added the BouncyCastle fail on WritePublicKeyRingBundle()
        internal void writeMarker(BcpgOutputStream bcOut)
        {
            byte[] Marker = { 0x50, 0x47, 0x50 }; // c# initializers are a bit different
            // BcpgOutputStream offers no public way to write a packet with an arbitrary tag, so
            // the non-public WritePacket overload that takes three parameters is found by name and
            // invoked.
            System.Reflection.MethodInfo[] methods = typeof(BcpgOutputStream).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // get all the private methods and find the one we need
            foreach (System.Reflection.MethodInfo m in methods)
            {
                if (m.Name.EndsWith("WritePacket") && m.GetParameters().Length == 3)
                {
                    // The arguments are the packet tag, the body and a flag passed to that
                    // overload. If no matching method is found, nothing is written and no error is
                    // raised.
                    m.Invoke(bcOut, new object[] { PacketTag.Marker, Marker, true });
                    break;
                }
            }

        }

        /// <summary>
        /// A null key and a key with ValidDays of 0 or less, which means it has no expiry, both
        /// pass. The check is skipped entirely when useExpiredKeys is set.
        /// </summary>
        private void CheckKeyIsExpired(PgpPublicKey key)
        {
            if (key == null)
            {
                return;
            }

            if (useExpiredKeys)
            {
                return;
            }
            if (key.ValidDays <= 0)
            {
                return;
            }

            DateTime creation = key.CreationTime;
            // Expiry is creation time plus ValidDays compared with local time. For example, a key
            // created on day 0 with ValidDays 365 fails from day 365 onward.
            if (creation.AddDays(key.ValidDays) < DateTime.Now)
            {
                string firstUserId = string.Empty;
                // Only the first user id is put in the message, and it stays empty if the key has
                // none.
                IEnumerator userIdEnumerator = key.GetUserIds().GetEnumerator();
                if (userIdEnumerator.MoveNext())
                {
                    firstUserId = (string)userIdEnumerator.Current;
                }

                throw new KeyIsExpiredException("The key with Key Id:" + KeyPairInformation.KeyIdToHex(key.KeyId) + " [" + firstUserId + "] has expired. See PGPLib.UseExpiredKeys for more information.");
            }
        }

        /// <summary>
        /// A null key passes, and the revocation check is skipped entirely when useRevokedKeys is
        /// set.
        /// </summary>
        private void CheckKeyIsRevoked(PgpPublicKey key)
        {
            if (key == null)
            {
                return;
            }
            if (useRevokedKeys)
            {
                return;
            }
            if (key.IsRevoked())
            {
                string firstUserId = "";
                IEnumerator userIdEnumerator = key.GetUserIds().GetEnumerator();
                if (userIdEnumerator.MoveNext())
                {
                    firstUserId = (string)userIdEnumerator.Current;
                }
                throw new KeyIsRevokedException("The key with Key Id:" + KeyPairInformation.KeyIdToHex(key.KeyId) + " [" + firstUserId + "] is revoked. See PGPLib.UseRevokedKeys for more information.");
            }
        }

        /// <summary>
        /// Gets content type charater
        /// </summary>
        internal char GetContentType() 
        {
            // Any value not listed here falls back to binary literal data.
            switch (dataType)
            {
                case ContentDataType.Binary:
                    return PgpLiteralData.Binary;
                case ContentDataType.Text:
                    return PgpLiteralData.Text;
                case ContentDataType.Utf8:
                    return PgpLiteralData.Utf8;
                default:
                    return PgpLiteralData.Binary;
            }
        }

        /// <summary>
        /// Parses the input string and return suitble BouncyCastle compression encoding
        /// </summary>
        /// <param name="compressionAlgorithmType">type of compression</param>
        /// <returns>the BouncyCastle compression code</returns>
        internal static CompressionAlgorithmTag ParseCompressionAlgorithm(String compressionAlgorithmType)
        {
            string value = compressionAlgorithmType;

            // Matching ignores case, so "zlib" and "ZLIB" give the same tag. A null or unknown
            // name throws ArgumentException.
            if ("ZLIB".Equals(value, StringComparison.InvariantCultureIgnoreCase))
                return CompressionAlgorithmTag.ZLib;
            else if ("ZIP".Equals(value, StringComparison.InvariantCultureIgnoreCase))
                return CompressionAlgorithmTag.Zip;
            else if ("UNCOMPRESSED".Equals(value, StringComparison.InvariantCultureIgnoreCase))
                return CompressionAlgorithmTag.Uncompressed;
            else if ("BZIP2".Equals(value, StringComparison.InvariantCultureIgnoreCase))
                return CompressionAlgorithmTag.BZip2;
            else
                throw new ArgumentException("Wrong value for parameter compressionAlgorithm : " + compressionAlgorithmType + ". Must be one of ZLIB, ZIP, UNCOMPRESSED, BZIP2");
        }

        /// <summary>
        /// Case-insensitive name-to-tag lookup. Unknown names, including null, throw
        /// ArgumentException listing the accepted values.
        /// </summary>
        internal static HashAlgorithmTag ParseHashAlgorithm(string hashingAlgorithmType)
        {
            if ("SHA256".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return HashAlgorithmTag.Sha256;
            else if ("SHA384".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return HashAlgorithmTag.Sha384;
            else if ("SHA512".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return HashAlgorithmTag.Sha512;
            else if ("SHA224".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return HashAlgorithmTag.Sha224;
            else if ("SHA1".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return HashAlgorithmTag.Sha1;
            else if ("MD5".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return HashAlgorithmTag.MD5;
            else if ("RIPEMD160".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return HashAlgorithmTag.RipeMD160;
            else if ("MD2".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return HashAlgorithmTag.MD2;
            else
                throw new ArgumentException("Wrong value for parameter hashingAlgorithm : " + hashingAlgorithmType + ". Must be one of SHA256, SHA384, SHA512, SHA224, SHA1, MD5, RIPEMD160, MD2");
        }

        /// <summary>
        /// Names use underscores, as in AES_128, and are matched without regard to case. Anything
        /// else throws ArgumentException.
        /// </summary>
        internal static SymmetricKeyAlgorithmTag ParseSymmetricAlgorithm(string symmetricAlgorithmType)
        {
            if ("TRIPLE_DES".Equals(symmetricAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return SymmetricKeyAlgorithmTag.TripleDes;
            else if ("CAST5".Equals(symmetricAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return SymmetricKeyAlgorithmTag.Cast5;
            else if ("BLOWFISH".Equals(symmetricAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return SymmetricKeyAlgorithmTag.Blowfish;
            else if ("AES_128".Equals(symmetricAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return SymmetricKeyAlgorithmTag.Aes128;
            else if ("AES_192".Equals(symmetricAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return SymmetricKeyAlgorithmTag.Aes192;
            else if ("AES_256".Equals(symmetricAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return SymmetricKeyAlgorithmTag.Aes256;
            else if ("TWOFISH".Equals(symmetricAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return SymmetricKeyAlgorithmTag.Twofish;
            else if ("DES".Equals(symmetricAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return SymmetricKeyAlgorithmTag.Des;
            else if ("IDEA".Equals(symmetricAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return SymmetricKeyAlgorithmTag.Idea;
            else if ("SAFER".Equals(symmetricAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return SymmetricKeyAlgorithmTag.Safer;
            else
                throw new ArgumentException("Wrong value for parameter symmetricAlgorithmType : " + symmetricAlgorithmType + ". Must be one of TRIPLE_DES, CAST5, BLOWFISH, AES_128, AES_192, AES_256, TWOFISH, IDEA, DES, SAFER");
        }

        private void Fill(String[] arr, String value)
        {
            for (int a = 0; a < arr.Length; a++)
            {
                arr[a] = value;
            }
        }

        private static int[] MASTER_KEY_CERTIFICATION_TYPES = {
                PgpSignature.PositiveCertification, PgpSignature.CasualCertification
                ,PgpSignature.NoCertification,
                PgpSignature.DefaultCertification
        };


        /// <summary>
        /// The message is raised only when the LogMessageEvent handler has subscribers, so logging costs nothing
        /// when no one listens.
        /// </summary>
        private void Debug(String message)
        {
            if (LogMessageEvent != null)
            {
                var args = new CalvoRia.Pgp.Logging.LogEventArgs(message);
                LogMessageEvent(this, args);
            }
        }

        private void Debug(String message, String param)
        {
            if (LogMessageEvent != null)
            {
                // The message is a format string, so literal braces in it must be doubled or
                // String.Format throws.
                var args = new CalvoRia.Pgp.Logging.LogEventArgs(String.Format(message, param));
                LogMessageEvent(this, args);
            }
        }
    }
}

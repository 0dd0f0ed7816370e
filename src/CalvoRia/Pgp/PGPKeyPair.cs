#region

using System;
using System.IO;
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;

#endregion

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Supports loading, viewing and generating keys.
    /// Key is represented as #see PGPKeyPair.PublicRing and #PGPKeyPair.PrivateRing components.
    /// 
    /// Also provides a facility to check if both keys in the #PGPKeyPair are valid
    /// and belong to the same person(loaded from the same file).
    /// </summary>
    [Serializable]
    public class PGPKeyPair : KeyPairInformation
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        private PGPKeyPair()
        {
        }

        /// <summary>
        /// Initializes new instance of the class and imports the key material from the specified file.
        /// </summary>
        /// <param name="fileName">Key file</param>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">A file does not contain an OpenPGP key</exception>
        public PGPKeyPair(String fileName)
        {
            try
            {
                // FileShare.ReadWrite lets the key file be opened even while another process holds
                // it open for writing.
                using (Stream inputKeyFileStream = new FileStream(fileName, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite))
                {
                    importKeyFile(inputKeyFileStream);
                }
            }
            catch (PgpException pgpEx)
            {
                // Both library parse errors and file I/O errors, including a missing file, are
                // reported as non-PGP data. Any other exception type passes through unwrapped.
                throw new NonPGPDataException("The specified file does not contain an OpenPGP key.", pgpEx);
            }
            catch (IOException ioEx)
            {
                throw new NonPGPDataException("The specified file does not contain an OpenPGP key.", ioEx);
            }
        }

        /// <summary>
        /// Initializes new instance and impors key material from two keys which are in correspodanse.
        /// Ie user owns both keys.
        /// </summary>
        /// <param name="publicKeyFileName">File containing the public key section </param>
        /// <param name="privateKeyFileName">File containing the private key section</param>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">File does not contain Open PGP data</exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPrivateKeyException">Provided private key does not correspond to the public one</exception>
        public PGPKeyPair(String publicKeyFileName, String privateKeyFileName)
        {
            try
            {
                using (
                    Stream publicKey = new FileStream(publicKeyFileName, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite),
                    privteKey = new FileStream(privateKeyFileName, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite))
                {
                    // Order matters: the public file is read first, so PublicRing is already set
                    // when the secret ring arrives. That keeps parseKeyStream from replacing it
                    // with a public ring built from the secret key.
                    importKeyFile(publicKey);
                    // If this file also holds a public ring, it overwrites the one taken from the
                    // public file, and the key ID check below then compares against this file's
                    // key.
                    importKeyFile(privteKey);
                }

                // The two rings are matched only by the key ID of their master public keys. This
                // check has to come after both imports, because either file may set PublicRing and
                // PrivateRing.
                if (PrivateRing.GetPublicKey().KeyId != PublicRing.GetPublicKey().KeyId)
                {
                    throw new WrongPrivateKeyException("The specified private key does not belong to the public key");
                }
            }
            catch (PgpException pgpEx) when (!(pgpEx is WrongPrivateKeyException))
            {
                // Failures that are neither PGP nor I/O errors escape unwrapped. This includes a
                // missing ring, which makes the key ID check dereference null, and
                // WrongPrivateKeyException itself, which neither handler catches.
                throw new NonPGPDataException("The specified file does not contain an OpenPGP key.",
                    pgpEx);
            }
            catch (IOException ioEx)
            {
                throw new NonPGPDataException("The specified file does not contain an OpenPGP key.", 
                    ioEx);
            }
        }

        /// <summary>
        /// Generates a new keypair on EC curve.
        /// </summary>
        /// <param name="curve">One of P256, P384, P521</param>
        /// <param name="userId">The email and username of the key holder.
        /// Email should be included so that users can find you.</param>
        /// <param name="password">password that would be used to lock the private key inside PGPKeyPair.PrivateRing container</param>
        /// <returns>A valid PGPKeyPair instance.</returns>
        public static PGPKeyPair GenerateEccKeyPair(EcCurve curve, String userId, String password)
        {
            // These lists are listed in preference order. The curve overloads drop RIPEMD160, MD5
            // and TWOFISH, which the RSA and ElGamal defaults include.
            var compressionTypes = new[]
            {
                CompressionAlgorithm.ZIP,
                CompressionAlgorithm.BZIP2,
                CompressionAlgorithm.ZLIB,
                CompressionAlgorithm.UNCOMPRESSED
            };
            var hashTypes = new[]
            {
                HashAlgorithm.SHA256,
                HashAlgorithm.SHA1,
                HashAlgorithm.SHA384,
                HashAlgorithm.SHA512,
                HashAlgorithm.SHA224
            };
            var cipherTypes = new[]
            {
                CypherAlgorithm.AES_256,
                CypherAlgorithm.AES_192,
                CypherAlgorithm.AES_128,
                CypherAlgorithm.CAST5,
                CypherAlgorithm.TRIPLE_DES
            };
            return GenerateEccKeyPair(curve, userId, password, compressionTypes, hashTypes,
                cipherTypes);
        }

        /// <summary>
        /// Generates a new EC keypair
        /// </summary>
        /// <param name="curve">One of P256, P384, P521</param>
        /// <param name="userId">The email and username of the key holder.
        /// Email should be included so that users can find you.</param>
        /// <param name="password">password that would be used to lock the private key inside PGPKeyPair.PrivateRing container</param>
        /// <param name="compressionTypes">Compression algorithms to be included in the key</param>
        /// <param name="hashingAlgorithmTypes">A hash algorithm to be included in the key</param>
        /// <param name="cipherTypes">Chiper algorithms to be included in the key</param>
        /// <returns>A valid PGPKeyPair instance.</returns>
        public static PGPKeyPair GenerateEccKeyPair(EcCurve curve, String userId, String password,
            CompressionAlgorithm[] compressionTypes,
            HashAlgorithm[] hashingAlgorithmTypes,
            CypherAlgorithm[] cipherTypes)
        {
            var keySize = 256;
            // Any curve other than P384 or P521 falls through to a 256-bit key, so the key size
            // alone selects the curve in the generator.
            if (EcCurve.P384.Equals(curve))
            {
                keySize = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                keySize = 521;
            }
            var keyPair = new PGPKeyPair();
            // The final argument is the validity in days, and 0 here means a key with no expiry.
            // The preference arrays are passed as strings, in the order given, so the first entry
            // in each list is the most preferred.
            var keyGenerator = KeyStore.CreateKeyRingGenerator(false, keySize, userId,
                KeyAlgorithm.EC.ToString(), password,
                KeyStore.ToString(compressionTypes),
                KeyStore.ToString(hashingAlgorithmTypes),
                KeyStore.ToString(cipherTypes), 0);

            // The secret ring is generated first and the public ring second. Both come from the
            // same generator, so they share the same master key and key ID.
            var privateKeyRing = keyGenerator.GenerateSecretKeyRing();

            var publicKeyRing = keyGenerator.GeneratePublicKeyRing();

            keyPair.PublicRing = publicKeyRing;
            keyPair.PrivateRing = privateKeyRing;

            return keyPair;
        }

        /// <summary>
        /// Generates a new EC keypair that will become inactive after the specified expiration time
        /// </summary>
        /// <param name="curve">One of P256, P384, P521</param>
        /// <param name="userId">The email and username of the key holder.
        /// Email should be included so that users can find you.</param>
        /// <param name="password">password that would be used to lock the private key inside PGPKeyPair.PrivateRing container</param>
        /// <param name="compressionTypes">Compression algorithms to be included in the key</param>
        /// <param name="hashingAlgorithmTypes">A hash algorithm to be included in the key</param>
        /// <param name="cipherTypes">Chiper algorithms to be included in the key</param>
        /// <param name="expirationDate">The keypair will be valid until this date (exclusive)</param>
        /// <returns>A valid PGPKeyPair instance.</returns>
        public static PGPKeyPair GenerateEccKeyPair(EcCurve curve, String userId, String password,
            CompressionAlgorithm[] compressionTypes,
            HashAlgorithm[] hashingAlgorithmTypes,
            CypherAlgorithm[] cipherTypes, DateTime expirationDate)
        {
            var keySize = 256;
            // Same mapping as the overload without an expiry: P384 gives 384, P521 gives 521, and
            // anything else gives 256.
            if (EcCurve.P384.Equals(curve))
            {
                keySize = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                keySize = 521;
            }

            var keyPair = new PGPKeyPair();
            // The time left until expiry is measured from the local clock at the moment of the
            // call. Only its whole days are passed on, so 10 days and 20 hours ahead gives 10,
            // and a date less than a day ahead gives 1, as 0 would mean no expiry. A date not in
            // the future is rejected.
            var validity = expirationDate.Subtract(DateTime.Now);

            var keyGenerator = KeyStore.CreateKeyRingGenerator(false, keySize, userId,
                KeyAlgorithm.EC.ToString(), password,
                KeyStore.ToString(compressionTypes),
                KeyStore.ToString(hashingAlgorithmTypes),
                KeyStore.ToString(cipherTypes), KeyStore.ValidDays(validity, "expirationDate"));

            var privateKeyRing = keyGenerator.GenerateSecretKeyRing();

            var publicKeyRing = keyGenerator.GeneratePublicKeyRing();

            keyPair.PublicRing = publicKeyRing;
            keyPair.PrivateRing = privateKeyRing;

            return keyPair;
        }

        /// <summary>
        /// Generates a new keypair with default parameters
        /// </summary>
        /// <param name="keySize">You should prefer 2048 bit and above. There is no reason to specify less than this.</param>
        /// <param name="userId">The email and username of the key holder.
        /// Email should be included so that users can find you.</param>
        /// <param name="password">password that would be used to lock the private key inside PGPKeyPair.PrivateRing container</param>
        /// <returns>A valid PGPKeyPair instance.</returns>
        public static PGPKeyPair GenerateElgamalKeyPair(int keySize, String userId, String 
            password)
        {
            // These defaults are identical to the RSA defaults below. Changing one list does not
            // change the other.
            var compressionTypes = new[]
            {
                CompressionAlgorithm.ZIP,
                CompressionAlgorithm.UNCOMPRESSED,
                CompressionAlgorithm.BZIP2,
                CompressionAlgorithm.ZLIB
            };
            var hashTypes = new[]
            {
                HashAlgorithm.SHA256,
                HashAlgorithm.SHA1,
                HashAlgorithm.SHA384,
                HashAlgorithm.SHA512,
                HashAlgorithm.RIPEMD160,
                HashAlgorithm.MD5
            };
            var cipherTypes = new[]
            {
                CypherAlgorithm.AES_256,
                CypherAlgorithm.AES_192,
                CypherAlgorithm.AES_128,
                CypherAlgorithm.CAST5,
                CypherAlgorithm.TRIPLE_DES,
                CypherAlgorithm.TWOFISH
            };
            return GenerateKeyPair(keySize, userId, KeyAlgorithm.ELGAMAL, password, compressionTypes, 
                hashTypes,
                cipherTypes);
        }

        /// <summary>
        /// Generates a new RSA keypair
        /// </summary>
        /// <param name="keySize">You should prefer 2048 bit and above. There is no reason to specify less than this.</param>
        /// <param name="userId">The email and username of the key holder.
        /// Email should be included so that users can find you.</param>
        /// <param name="password">password that would be used to lock the private key inside PGPKeyPair.PrivateRing container</param>
        /// <returns>A valid PGPKeyPair instance.</returns>
        public static PGPKeyPair GenerateRsaKeyPair(int keySize, String userId, String password)
        {
            var compressionTypes = new[]
            {
                CompressionAlgorithm.ZIP,
                CompressionAlgorithm.UNCOMPRESSED,
                CompressionAlgorithm.BZIP2,
                CompressionAlgorithm.ZLIB
            };
            var hashTypes = new[]
            {
                HashAlgorithm.SHA256,
                HashAlgorithm.SHA1,
                HashAlgorithm.SHA384,
                HashAlgorithm.SHA512,
                HashAlgorithm.RIPEMD160,
                HashAlgorithm.MD5
            };
            var cipherTypes = new[]
            {
                CypherAlgorithm.AES_256,
                CypherAlgorithm.AES_192,
                CypherAlgorithm.AES_128,
                CypherAlgorithm.CAST5,
                CypherAlgorithm.TRIPLE_DES,
                CypherAlgorithm.TWOFISH
            };
            return GenerateKeyPair(keySize, userId, KeyAlgorithm.RSA, password, compressionTypes, 
                hashTypes,
                cipherTypes);
        }

        /// <summary>
        /// Generates a new keypair with custom compression, hash and chiper algorithms
        /// 
        /// To use non-default set of compression,hash and chiper algorithms
        /// 
        /// See <see cref="CalvoRia.Pgp.CompressionAlgorithm"/>, <see cref="CalvoRia.Pgp.HashAlgorithm"/>, <see cref="CalvoRia.Pgp.CypherAlgorithm"/>
        /// </summary>
        /// <param name="keySize">You should prefer 2048 bit and above. There is no reason to specify less than this.</param>
        /// <param name="userId">The email and username of the key holder.
        /// Email should be included so that users can find you.</param>
        /// <param name="keyAlgorithm">Which key algorithm to use. RSA and Elgamal are generally the best suitable choice</param>
        /// <param name="password">password that would be used to lock the private key inside PGPKeyPair.PrivateRing container</param>
        /// <param name="compressionTypes">Compression algorithms to be included in the key</param>
        /// <param name="hashingAlgorithmTypes">A hash algorithm to be included in the key</param>
        /// <param name="cipherTypes">Chiper algorithms to be included in the key</param>
        /// <returns>A valid PGPKeyPair instance.</returns>
        public static PGPKeyPair GenerateKeyPair(int keySize, String userId, KeyAlgorithm keyAlgorithm, String password,
                                                 CompressionAlgorithm[] compressionTypes,
                                                 HashAlgorithm[] hashingAlgorithmTypes,
                                                 CypherAlgorithm[] cipherTypes)
        {
            var keyPair = new PGPKeyPair();
            // A validity of 0 is passed, so keys generated by this overload never expire.
            var keyGenerator = KeyStore.CreateKeyRingGenerator(false, keySize, userId,
                keyAlgorithm.ToString(), password,
                KeyStore.ToString(compressionTypes),
                KeyStore.ToString(hashingAlgorithmTypes),
                KeyStore.ToString(cipherTypes), 0);

            var privateKeyRing = keyGenerator.GenerateSecretKeyRing();

            var publicKeyRing = keyGenerator.GeneratePublicKeyRing();

            keyPair.PublicRing = publicKeyRing;
            keyPair.PrivateRing = privateKeyRing;

            return keyPair;
        }

        /// <summary>
        /// Generates a new keypair with custom compression, hash and chiper algorithms
        /// 
        /// To use non-default set of compression,hash and chiper algorithms
        /// 
        /// See <see cref="CalvoRia.Pgp.CompressionAlgorithm"/>, <see cref="CalvoRia.Pgp.HashAlgorithm"/>, <see cref="CalvoRia.Pgp.CypherAlgorithm"/>
        /// </summary>
        /// <param name="keySize">You should prefer 2048 bit and above. There is no reason to specify less than this.</param>
        /// <param name="userId">The email and username of the key holder.
        /// Email should be included so that users can find you.</param>
        /// <param name="keyAlgorithm">Which key algorithm to use. RSA and Elgamal are generally the best suitable choice</param>
        /// <param name="password">password that would be used to lock the private key inside PGPKeyPair.PrivateRing container</param>
        /// <param name="compressionTypes">Compression algorithms to be included in the key</param>
        /// <param name="hashingAlgorithmTypes">A hash algorithm to be included in the key</param>
        /// <param name="cipherTypes">Chiper algorithms to be included in the key</param>
        /// <param name="expirationDate">The keypair will be valid until this date (exclusive)</param>
        /// <returns>A valid PGPKeyPair instance.</returns>
        public static PGPKeyPair GenerateKeyPair(int keySize, String userId, KeyAlgorithm keyAlgorithm, String
            password,
            CompressionAlgorithm[] compressionTypes,
            HashAlgorithm[] hashingAlgorithmTypes,
            CypherAlgorithm[] cipherTypes, DateTime expirationDate)
        {
            var keyPair = new PGPKeyPair();
            // The time left until expiry is measured from the local clock at the moment of the
            // call. Only whole days reach the generator, so 3 days and 23 hours gives 3, a date
            // less than a day ahead gives 1, and a date not in the future is rejected.
            var validity = expirationDate.Subtract(DateTime.Now);

            var keyGenerator = KeyStore.CreateKeyRingGenerator(false, keySize, userId,
                keyAlgorithm.ToString(), password,
                KeyStore.ToString(compressionTypes),
                KeyStore.ToString(hashingAlgorithmTypes),
                KeyStore.ToString(cipherTypes), KeyStore.ValidDays(validity, "expirationDate"));

            var privateKeyRing = keyGenerator.GenerateSecretKeyRing();

            var publicKeyRing = keyGenerator.GeneratePublicKeyRing();

            keyPair.PublicRing = publicKeyRing;
            keyPair.PrivateRing = privateKeyRing;

            return keyPair;
        }

        /// <summary>
        /// Changes the password that is used to lock the private key
        /// </summary>
        /// <param name="oldPassword">The current password. It will be used to unlock the secret keys in the PGPKeyPair.PrivateRing</param>
        /// <param name="newPassword">New password. It will be used to lock the secret keys in the PGPKeyPair.PrvivateRing</param>
        public void ChangePrivateKeyPassword(String oldPassword, String newPassword)
        {
            var privateKeyRingBundle = PrivateRing;
            // A key pair loaded from a public-key-only file has no PrivateRing, so there is
            // nothing to re-encrypt.
            if (privateKeyRingBundle == null)
            {
                throw new WrongPrivateKeyException("This key pair has no private key component.");
            }
            // The re-encrypted ring keeps the symmetric algorithm of the first secret key, so
            // changing the password does not change the cipher.
            var encryptionAlgorithm = privateKeyRingBundle.GetSecretKey().KeyEncryptionAlgorithm;

            try
            {
                // The copy is built on a separate ring, and PrivateRing is replaced only after the
                // copy succeeds. If the old password is wrong, the key pair is left unchanged.
                privateKeyRingBundle = PgpSecretKeyRing.CopyWithNewPassword(privateKeyRingBundle,
                    oldPassword.ToCharArray(), newPassword.ToCharArray(), encryptionAlgorithm, new 
                        Org.BouncyCastle.Security.SecureRandom());
            }
            catch (PgpException e)
            {
                // Only a library message that begins with this text, compared in lower case, is
                // reported as a wrong password. Any other PgpException from the copy is rethrown
                // to the caller as it is.
                if (e.Message.ToLower().StartsWith("checksum mismatch at 0 of 2"))
                {
                    throw new WrongPasswordException(e.Message, e.InnerException);
                }
                throw e;
            }

            // Only the in-memory ring changes here. Any file the key was loaded from still holds
            // the old password.
            PrivateRing = privateKeyRingBundle;
        }

        /// <summary>
        /// Imports key info from a key material
        /// </summary>
        /// <exception cref="NonPGPDataException">Passed key stream does not contain PGP data</exception>
        /// <exception cref="PGPException">Key stream contains invalid data or an operation has not succedeed for some reason</exception>
        /// <param name="keyStream">Key stream</param>
        internal void importKeyFile(Stream keyStream)
        {
            var decodedInStream = PgpUtilities.GetDecoderStream(keyStream);
            try
            {
                // Armored input may hold several armor blocks one after another, for example a
                // public block and then a private block. Each block is parsed until the armored
                // stream reports its end.
                if (decodedInStream is ArmoredInputStream)
                {
                    var armoured = (ArmoredInputStream) decodedInStream;
                    while (!armoured.IsEndOfStream())
                    {
                        // parseKeyStream shown here always returns true, so this loop ends only
                        // when the armored stream reports its end or an exception is thrown.
                        if (!parseKeyStream(armoured))
                        {
                            break;
                        }
                    }
                }
                else // try binary key
                {
                    // Binary input is parsed in a single pass, and the return value does not
                    // change what happens next.
                    if (!parseKeyStream(decodedInStream))
                    {
                        return;
                    }
                }
            }
            finally
            {
                // Closing the decoder stream here also ends reading of the caller's stream. The
                // caller's using block then disposes it a second time.
                decodedInStream.Close();
            }
        }

        protected bool parseKeyStream(Stream inStream)
        {
            // Objects are read until the factory returns null, so a stream containing no key
            // objects leaves both rings untouched and raises no error.
            var pgpFact = new PgpObjectFactory(inStream);
            var key = pgpFact.NextPgpObject();
            while (key != null)
            {
                if (key is PgpPublicKeyRing)
                {
                    var pubKeyRing = (PgpPublicKeyRing) key;
                    // The last ring of each kind in the stream wins. Earlier rings are overwritten
                    // and are not kept.
                    PublicRing = pubKeyRing;
                }
                else if (key is PgpSecretKeyRing)
                {
                    var secretKeyRing = (PgpSecretKeyRing) key;
                    PrivateRing = secretKeyRing;
                    if (PublicRing == null)
                    {
                        // A secret-key-only file still needs a public ring. It is rebuilt here
                        // from the encoded public key of the secret ring, and only when no public
                        // ring has been loaded yet.
                        PublicRing = new PgpPublicKeyRing(secretKeyRing.GetPublicKey().GetEncoded());
                    }
                }
                else
                {
                    // Anything that is not a key ring, such as encrypted or signed data, makes the
                    // whole import fail.
                    throw new PGPException("Unexpected object found: " + key.GetType());
                }
                key = pgpFact.NextPgpObject();
            }
            return true;
        }
    }
}

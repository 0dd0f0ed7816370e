/*
 * Wraps an OpenPGP public key ring and an optional secret key ring, and reads the master key's ID,
 * fingerprint, user IDs, algorithm, size, validity, revocation and usage flags into fields when
 * the public ring is assigned. The same assignment builds a SubKey snapshot for every non-master
 * key. The preferred cipher, compression and hash lists come from hashed subpackets of the master
 * key's signatures and are mapped onto the library's own enums, falling back to CAST5, ZIP or SHA1
 * for values with no mapping. PublicRing must be assigned before the public exports,
 * ExportKeyPair, Trust or IsLegacyRSAKey are used, since they read the stored ring. Private-key
 * operations test HasPrivateKey first and throw WrongPrivateKeyException when no secret ring was
 * assigned.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

using CalvoRia.Pgp.Exceptions;
using CalvoRia.BC;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Utilities.Encoders;

namespace CalvoRia.Pgp
{
	/// <summary>
	/// Holds one key pair plus values derived from it and cached at assignment time; the getters
	/// only return these cached fields, so they reflect the ring as it was when PublicRing was last
	/// set.
	/// </summary>
	[Serializable]
	public class KeyPairInformation
	{
        /// <summary>
        /// Starts as an empty array, so UserIds and UserId can be read before PublicRing is set;
        /// the setter replaces it with the master key's user IDs in ring order.
        /// </summary>
        private string[] userIDs = new string[0];
        /// <summary>
        /// The three preference arrays start empty and are replaced by an Init method only when a
        /// master-key signature carries the matching preference subpacket.
        /// </summary>
        private CompressionAlgorithm[] compressions = new CompressionAlgorithm[0];
        private CypherAlgorithm[] ciphers = new CypherAlgorithm[0];
        private HashAlgorithm[] hashes = new HashAlgorithm[0];
        /// <summary>
        /// Issuer key IDs of certifications made by other keys, filled by InitSignatures; empty
        /// until PublicRing is set.
        /// </summary>
        private long[] sigIds = new long[0];
        private PgpPublicKeyRing publicKeyRing;
        /// <summary>
        /// Null means no secret key is loaded; HasPrivateKey, and through it every private export
        /// and CheckPassword, tests this field.
        /// </summary>
        private PgpSecretKeyRing privateKeyRing;
        private bool encryptionKey;
        private bool signingKey;
        private bool revoked;
        private long keyID;
        /// <summary>
        /// Last eight uppercase hex digits of keyID, as produced by KeyIdToHex.
        /// </summary>
        private string keyIDHex;
        /// <summary>
        /// Hex of the full fingerprint bytes as produced by Hex.Encode, which gives lowercase
        /// digits, unlike the uppercase keyIDHex.
        /// </summary>
        private string fingerprint;
        private int keySize;
        private string algorithm;
        private KeyAlgorithm algorithmType;
        private DateTime creationTime;
        /// <summary>
        /// Zero or less is treated by ExpirationTime, IsExpired and IsExpiredOnDate as no expiry.
        /// </summary>
        private int validDays;
        private int version;
        /// <summary>
        /// Both lists hold SubKey objects; publicSubKeys is cleared and rebuilt by each PublicRing
        /// assignment, while privateSubKeys is filled by the PrivateRing setter.
        /// </summary>
        private ArrayList privateSubKeys = new ArrayList();
        private ArrayList publicSubKeys = new ArrayList();

        /// <summary>
        /// Formats a key ID in short form: uppercase hex cut down to its last eight digits. For
        /// 0x1234ABCD5678EF90 the hex is 1234ABCD5678EF90 and the result is 5678EF90. A negative ID
        /// gives its sixteen-digit two's-complement hex before the cut, and an ID under eight hex
        /// digits, such as 0xABC, comes back as ABC with no zero padding.
        /// </summary>
        public static string KeyIdToHex(long keyId)
        {
            string keyIdHex = keyId.ToString("X").ToUpper();
            if (keyIdHex.Length < 8)
            {
                return keyIdHex;
            }
            return keyIdHex.Substring(keyIdHex.Length - 8);
        }

        /// <summary>
        /// The preference getters return the stored arrays themselves, so a caller writing into one
        /// changes what later callers see.
        /// </summary>
        public CompressionAlgorithm[] PreferredCompressions
        {
            get
            {
                return compressions;
            }
        }

        public CypherAlgorithm[] PreferredCyphers
        {
            get
            {
                return ciphers;
            }
        }

        public HashAlgorithm[] PreferredHashes
        {
            get
            {
                return hashes;
            }
        }

        public long[] SignedWithKeyIds
        {
            get
            {
                return sigIds;
            }
        }

        /// <summary>
        /// Assigning a ring is the step that fills almost every other field; the getter just
        /// returns what was assigned.
        /// </summary>
        public PgpPublicKeyRing PublicRing
        {
            set
            {
                // The ring is stored first because InitCompressions, InitCiphers and InitHashes
                // read it back through this property's getter.
                publicKeyRing = value;
                // GetPublicKey() with no argument yields the ring's first key, which is the master
                // key; all the top-level fields below describe that key only.
                PgpPublicKey masterKey = publicKeyRing.GetPublicKey();
                keyID = masterKey.KeyId;
                keyIDHex = KeyPairInformation.KeyIdToHex(masterKey.KeyId);
                fingerprint = BaseLib.UTF8GetString(Hex.Encode(masterKey.GetFingerprint()));
                IList userIdList = BaseLib.CreateArrayList();                
                foreach (String userId in masterKey.GetUserIds())
                {
                    userIdList.Add(userId);
                }
                userIDs = BaseLib.ToArray<string>(userIdList);
                creationTime = masterKey.CreationTime;
                keySize = masterKey.BitStrength;
                algorithm = KeyStore.GetAlgorithm(masterKey.Algorithm);
                algorithmType = KeyStore.GetAlgorithmType(masterKey.Algorithm);
                validDays = masterKey.ValidDays;
                version = masterKey.Version;
                revoked = masterKey.IsRevoked();
                encryptionKey = masterKey.IsEncryptionKey;
                // Signing ability is decided by PGPLib.IsForVerification, while encryption ability
                // comes straight from the library's IsEncryptionKey flag.
                signingKey = PGPLib.IsForVerification(masterKey);

                //fill in subkeys
                publicSubKeys.Clear();
                foreach (PgpPublicKey key in publicKeyRing.GetPublicKeys())
                {
                    // The master key is skipped because its details already live in this object's
                    // own fields.
                    if (!key.IsMasterKey)
                    {
                        KeyPairInformation.SubKey subKey = new KeyPairInformation.SubKey(key);
                        publicSubKeys.Add(subKey);
                    }
                }
                
                // These run after the fields above and depend only on the stored ring. Each Init
                // method overwrites its array only when a matching subpacket is found, so for a
                // ring without one the array keeps its earlier value.
                InitCompressions();
                InitCiphers();
                InitHashes();
                InitSignatures();
            }
            get
            {
                return publicKeyRing;
            }
        }
        
        /// <summary>
        /// Collects issuer IDs over the master key and every subkey, from signatures of the generic
        /// certification type whose issuer differs from the key they sit on, which leaves out a
        /// key's certification of itself. Other certification types are not examined, and an issuer
        /// that certified two user IDs appears twice.
        /// </summary>
        private void InitSignatures()
        {
            IList allSignatures = BaseLib.CreateArrayList();
            foreach (PgpPublicKey key in publicKeyRing.GetPublicKeys())
            {
                foreach (PgpSignature sig in key.GetSignaturesOfType(PgpSignature.DefaultCertification))
                {
                    if (sig.KeyId != key.KeyId)
                    {
                        allSignatures.Add(sig);
                    }
                }
            }
            // Copied into a plain long array in the order the signatures were found.
            sigIds = new long[allSignatures.Count];
            for (int i = 0; i < allSignatures.Count; i++)
            {
                sigIds[i] = ((PgpSignature)allSignatures[i]).KeyId;
            }
        }

        public bool EncryptionKey
        {
            get
            {
                return encryptionKey;
            }
        }

        /// <summary>
        /// Returns true if the key can be used for signature verification
        /// </summary>
        public bool SigningKey
        {
            get
            {
                return signingKey;
            }
        }

        public bool Revoked
        {
            get
            {
                return revoked;
            }
        }

        /// <summary>
        /// True once PrivateRing has been given a non-null ring; assigning null makes it false
        /// again.
        /// </summary>
        public bool HasPrivateKey
        {
            get
            {
                return (privateKeyRing != null);
            }
        }

        public PgpSecretKeyRing PrivateRing
        {
            set
            {
                // Stored before the null check, so assigning null removes the secret ring and
                // turns HasPrivateKey off.
                privateKeyRing = value;
                if (value != null)
                {
                    foreach (PgpSecretKey key in privateKeyRing.GetSecretKeys())
                    {
                        if (!key.IsMasterKey)
                        {
                            // Each secret subkey is described through its public half, so
                            // PrivateSubKeys holds the same kind of SubKey as PublicSubKeys.
                            KeyPairInformation.SubKey subKey = new KeyPairInformation.SubKey(key.PublicKey);
                            privateSubKeys.Add(subKey);
                        }
                    }
                }
            }
            get
            {
                return privateKeyRing;
            }
        }

        /// <summary>
        /// Gets an array with all associated subkeys
        /// </summary>
        public SubKey[] PublicSubKeys
        {
            get
            {
                // Converts the untyped ArrayList to a typed SubKey array through BaseLib.ToArray
                // on every call.
                return BaseLib.ToArray<SubKey>((IList) publicSubKeys);
            }
        }

        /// <summary>
        /// Gets an array with all associated subkeys (when loaded from private key ring)
        /// </summary>
        public SubKey[] PrivateSubKeys
        {
            get
            {
                return BaseLib.ToArray<SubKey>((IList) privateSubKeys);
            }
        }

        /// <summary>
        /// Key ID
        /// </summary>
        public long KeyId
        {
            get
            {
                return keyID;
            }
        }
		
		/// <summary>
		/// Key ID in hex string format
		/// </summary>
		public string KeyIdHex
		{
			get
			{
				return keyIDHex;
			}
		}

		/// <summary>
        /// Key fingerprint as hex string
		/// </summary>
		public string  Fingerprint
        {
			get
			{
				return fingerprint;
			}
		}

		/// <summary>
		/// List of User ID's (user ID is usually just the email address of the person)
		/// </summary>
        public string[] UserIds
        {
            get
            {
                return userIDs;
            }
        }

        /// <summary>
        /// The first User ID (or empty string if no user IDs are available)
        /// </summary>
        public string UserId
        {
            get
            {
                if (userIDs.Length > 0)
                {
                    return userIDs[0];
                }
                return string.Empty;
            }
        }

		/// <summary>
		/// size of the asymmetric key, in bits
		/// </summary>
		public int KeySize
        {
			get
			{
                return keySize;
			}
		}
		
		public string  Algorithm
        {
			get
			{
				return algorithm;
			}
		}

        public KeyAlgorithm AlgorithmType
        {
            get
            {
                return algorithmType;
            }
        }

        /// <summary>
        /// Time of creation
        /// </summary>
        public DateTime CreationTime
        {
            get
            {
                return creationTime;
            }
        }

        /// <summary>
        /// Expiration time (based on creation time and valid days; returns DateTime.MaxValue if there is no valid days specification)
        /// </summary>
        public DateTime ExpirationTime
        {
            get
            {
                // Example: with validDays 365 the result is creationTime plus 365 days; with 0 the
                // key is reported as never expiring, which matches IsExpired.
                if (validDays > 0)
                {
                    return creationTime.AddDays(validDays);
                }
                return DateTime.MaxValue;
            }
        }
		
		/// <summary>
		/// Days from creation time until key expires
		/// </summary>
		public int ValidDays
        {
			get
			{
				return validDays;
			}
		}
		
		/// <summary>
		/// OpenPGP version 3 or 4
		/// </summary>
		private int Version
        {
			get
			{
				return version;
			}
		}

        /// <summary>
        /// True if the key is legacy RSA key (meaning it has no subkeys)
        /// </summary>
        public bool IsLegacyRSAKey
        {
            get
            {
                PgpPublicKey masterKey = publicKeyRing.GetPublicKey();
                // Decided by the master key's packet version alone: version 3 returns true
                // whatever the algorithm, and every other version returns false.
                if (masterKey.Version == 3)
                {
                    return true;        // no subkeys
                }
                return false;
            }
        }

		/// <summary>
		/// Exports the public key into a file
        /// </summary>
		public void ExportPublicKey(String fileName, bool asciiArmored)
        {
            // The stored public ring is passed to KeyStore as it is, so PublicRing must have been
            // assigned first.
            KeyStore.ExportPublicKeyRing(this.PublicRing, fileName, asciiArmored);
		}

		/// <summary>
        /// Exports the private key into a file
        /// </summary>
        public void ExportPrivateKey(String fileName, bool asciiArmored)
        {
			// The check comes first so callers get WrongPrivateKeyException instead of KeyStore
			// receiving a null ring.
			if (!HasPrivateKey) 
            {
				throw new WrongPrivateKeyException("No private key was loaded in this KeyPair object");
			}
            KeyStore.ExportPrivateKeyRing(this.PrivateRing, fileName, asciiArmored);
		}

		/// <summary>
        /// Exports the public key into a stream
		/// </summary>
        public void ExportPublicKey(Stream toStream, bool asciiArmored)
        {
            KeyStore.ExportPublicKeyRing(this.PublicRing, toStream, asciiArmored);
        }

		/// <summary>
        /// Exports the private key into a stream
		/// </summary>
		public void ExportPrivateKey(Stream toStream, bool asciiArmored) 
        {
			if (!HasPrivateKey) 
            {
				throw new WrongPrivateKeyException("No private key was loaded in this KeyPair object");
			}
            KeyStore.ExportPrivateKeyRing(this.PrivateRing, toStream, asciiArmored);
		}

        /// <summary>
        /// Exports public key as byte array
        /// </summary>
        /// <returns></returns>
        public byte[] ExportPublicKeyAsBytes()
        {
            // Binary, unarmored encoding of the whole public ring: master key and subkeys with
            // their signatures.
            return this.PublicRing.GetEncoded();                
        }

        /// <summary>
        /// Exports public key as a Stream
        /// </summary>
        /// <returns></returns>
        public Stream ExportPublicKeyAsStream()
        {                    
            // Wraps a fresh byte array, so the returned MemoryStream starts at position 0 and is
            // separate from the ring.
            return new MemoryStream(this.PublicRing.GetEncoded());
        }

        /// <summary>
        /// Exports private key as byte array
        /// </summary>
        public byte[] ExportPrivateKeyBytes()
        {
            if (!HasPrivateKey)
            {
                throw new WrongPrivateKeyException("No private key was loaded in this KeyPair object");
            }            

            return this.PrivateRing.GetEncoded();                
        }

        /// <summary>
        /// Exports private key as a Stream
        /// </summary>
        /// <returns></returns>
        public Stream ExportPrivateKeyStream()
        {
            if (!HasPrivateKey)
            {
                throw new WrongPrivateKeyException("No private key was loaded in this KeyPair object");
            }                        

            return new MemoryStream(this.PrivateRing.GetEncoded());
        }
		
        /// <summary>
        /// Exports the private (if present) and public key into the file specified
        /// </summary>
        public void ExportKeyPair(String outputFileName, bool asciiArmored)
        {
            // File.Create truncates an existing file; the using block disposes the file stream
            // after both rings are written.
            using (Stream outStream = File.Create(outputFileName)) 
            {
                this.ExportKeyPair(outStream, asciiArmored);
            }
        }
		
        /// <summary>
        /// Exports the private (if present) and public key into the Stream specified
        /// </summary>
        public void ExportKeyPair(Stream outStream, bool asciiArmored)
        {
            // The secret ring, when present, is written first and the public ring after it, so the
            // output holds one or two keyrings back to back.
            if (privateKeyRing != null)
            {
                if (asciiArmored)
                {
                    // Each ring gets its own ArmoredOutputStream, disposed at the end of its block
                    // so that ring's armor is finished before the next ring starts; armored output
                    // therefore holds two separate armored blocks.
                    using(Stream finalOut = new ArmoredOutputStream(outStream))
                    {
                        privateKeyRing.Encode(finalOut);
                    }
                }
                else
                {
                    privateKeyRing.Encode(outStream);
                }
            }

            if (asciiArmored)
            {
                using(Stream finalOut = new ArmoredOutputStream(outStream))
                {
                    publicKeyRing.Encode(finalOut);
                }
            }
            else
            {
                publicKeyRing.Encode(outStream);
            }
        }
		
		/// <summary>
		/// Checks if the password is correct for the encrypted private key
		/// </summary>
		public bool CheckPassword(string password) 
        {
			if (!HasPrivateKey)
            {
				throw new WrongPrivateKeyException("There is no private key in this key pair.");
			}
            // A null password is treated as the empty password rather than failing on ToCharArray.
            if (password == null)
            {
                password = string.Empty;
            }
            try 
            {
                // Only the master secret key is tried. A wrong password surfaces as a PgpException
                // from ExtractPrivateKey and is reported as false, while any other exception type
                // reaches the caller.
                privateKeyRing.GetSecretKey().ExtractPrivateKey(password.ToCharArray());
            }
            catch (PgpException)
            {
                return false;
            }
            return true;
		}
		

		/// <summary>
        /// Returns true if the key is expired (if there is such timestamp in the key -- not all key types have timestamps)
		/// </summary>
		public bool IsExpired
        {
			get
			{
                // A key without a positive validity period is never reported as expired.
                if (validDays <= 0)
                {
                    return false;
                }
                // Compare returns 0 at the exact expiry instant, which still counts as not
                // expired; true comes back only once DateTime.Now is strictly later.
                if (DateTime.Compare(creationTime.AddDays(validDays), DateTime.Now) >= 0)
                {
                    return false;
                }
                return true;
			}
		}

        /// <summary>
        /// Returns true if the key is expired on the specified date 
        /// (if there is such timestamp in the key -- not all key types have timestamps)
        /// </summary>
        public bool IsExpiredOnDate(DateTime date)
        {
            if (validDays <= 0)
            {
                return false;
            }
            // Same rule as IsExpired but against the given date, so a date equal to creationTime
            // plus validDays is still within validity.
            if (DateTime.Compare(creationTime.AddDays(validDays), date) >= 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps the master key's stored trust data onto three levels; a loaded secret ring takes
        /// precedence over any trust data.
        /// </summary>
        public TrustLevel Trust
        {
            get
            {
                if (this.HasPrivateKey)
                {
                    //keys that have private parts are assumed to be trusted
                    return TrustLevel.Trusted;
                }
                else
                {
                    //otherwise.. only if the recipient tells us that they are trusted
                    byte[] trustData = publicKeyRing.GetPublicKey().GetTrustData();
                    if (trustData != null)
                    {
                        // Only the first byte is read. Example: 90 is at least 60 but under 120,
                        // so the result is Marginal; 130 gives Trusted and 40 gives None.
                        byte trustValue = trustData[0];
                        if (trustValue < 60)
                        {
                            return TrustLevel.None;                            
                        }
                        else if (trustValue < 120)
                        {
                            return TrustLevel.Marginal;
                        }
                        else
                        {
                            return TrustLevel.Trusted;
                        }
                    }
                }
                // Reached when the master key has no trust data at all.
                return TrustLevel.None;
            }
        }
		
		/// <summary>
		/// Init list of supported ciphers, from signatures
		/// </summary>
		private void InitCiphers()
        {			
			// Walks every signature on the master key; when several carry the preference
			// subpacket, the last one read wins, because each match replaces the whole array.
			foreach (PgpSignature signature in this.PublicRing.GetPublicKey().GetSignatures()) 
            {
				if (signature.GetHashedSubPackets() != null && signature.GetHashedSubPackets().GetPreferredSymmetricAlgorithms() != null) 
                {
                    int[] algs = signature.GetHashedSubPackets().GetPreferredSymmetricAlgorithms();
					// Sized to the subpacket's list so the preference order is kept entry for
					// entry.
					ciphers = new CypherAlgorithm[algs.Length];
					for (int i = 0; i < algs.Length; i++) 
                    {
						ciphers[i] = FromCipher(algs[i]);
					}
				}
			}
		}

		/// <summary>
		///Init list of supported compressions, from signatures</summary>
		private void InitCompressions()
        {
			// Same pattern as InitCiphers, applied to the compression preference subpacket.
			foreach (PgpSignature signature in this.PublicRing.GetPublicKey().GetSignatures()) 
            {
				if (signature.GetHashedSubPackets() != null && signature.GetHashedSubPackets().GetPreferredCompressionAlgorithms() != null)
                {
					int[] algs = signature.GetHashedSubPackets().GetPreferredCompressionAlgorithms();
					compressions = new CompressionAlgorithm[algs.Length];
					for (int i = 0; i < algs.Length; i++) 
                    {
						compressions[i] = FromCompression(algs[i]);
					}
				}
			}
		}

		/// <summary>
		/// Init list of supported hashes, from signatures
		/// </summary>
		private void InitHashes()
        {
			// Same pattern again for the hash preference subpacket, with each entry mapped through
			// FromHash.
			foreach (PgpSignature signature in PublicRing.GetPublicKey().GetSignatures())
            {
				if (signature.GetHashedSubPackets() != null && signature.GetHashedSubPackets().GetPreferredHashAlgorithms() != null) 
                {
					int[] algs = signature.GetHashedSubPackets().GetPreferredHashAlgorithms();
					hashes = new HashAlgorithm[algs.Length];
					for (int i = 0; i < algs.Length; i++)
                    {
						hashes[i] = FromHash(algs[i]);
					}
				}
			}
		}

		/// <summary>
		/// Convert <see cref="Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag" /> to supported ciphers
		/// </summary>
		private CypherAlgorithm FromCipher(int cipher) 
        {
            // Enum.IsDefined guards the cast, so a number outside SymmetricKeyAlgorithmTag falls
            // back to CAST5, the same result as a defined tag with no case below.
            if (!Enum.IsDefined(typeof(SymmetricKeyAlgorithmTag), cipher))
            {
                return CypherAlgorithm.CAST5;
            }
            
            SymmetricKeyAlgorithmTag algo = (SymmetricKeyAlgorithmTag) cipher;
			switch (algo) 
            {
			    case SymmetricKeyAlgorithmTag.Idea:
                    return CypherAlgorithm.IDEA;
			    case SymmetricKeyAlgorithmTag.TripleDes:
                    return CypherAlgorithm.TRIPLE_DES;
			    case SymmetricKeyAlgorithmTag.Cast5:
                    return CypherAlgorithm.CAST5;
			    case SymmetricKeyAlgorithmTag.Blowfish:
                    return CypherAlgorithm.BLOWFISH;
			    case SymmetricKeyAlgorithmTag.Safer:
                    return CypherAlgorithm.SAFER;
			    case SymmetricKeyAlgorithmTag.Des:
                    return CypherAlgorithm.DES;
			    case SymmetricKeyAlgorithmTag.Aes128:
                    return CypherAlgorithm.AES_128;
			    case SymmetricKeyAlgorithmTag.Aes192:
                    return CypherAlgorithm.AES_192;
			    case SymmetricKeyAlgorithmTag.Aes256:
                    return CypherAlgorithm.AES_256;                    
                case SymmetricKeyAlgorithmTag.Twofish:
                    return CypherAlgorithm.TWOFISH;
                default:
                    return CypherAlgorithm.CAST5;
			}
		}

        /// <summary>
        /// Convert <see cref="Org.BouncyCastle.Bcpg.CompressionAlgorithmTag" /> to supported compressions
        /// </summary>
        private CompressionAlgorithm FromCompression(int compression)
        {
            // Undefined compression numbers and defined tags without a case both become ZIP.
            if (!Enum.IsDefined(typeof(CompressionAlgorithmTag), compression))
            {
                return CompressionAlgorithm.ZIP;
            }
            var algorithm = (CompressionAlgorithmTag)compression;
            switch (algorithm)
            {
                case CompressionAlgorithmTag.Uncompressed:
                    return CompressionAlgorithm.UNCOMPRESSED;
                case CompressionAlgorithmTag.Zip:
                    return CompressionAlgorithm.ZIP;
                case CompressionAlgorithmTag.ZLib:
                    return CompressionAlgorithm.ZLIB;
                case CompressionAlgorithmTag.BZip2:
                    return CompressionAlgorithm.BZIP2;
                default:
                    return CompressionAlgorithm.ZIP;
            }
        }

        /// <summary>
        /// Convert <see cref="Org.BouncyCastle.Bcpg.HashAlgorithmTag" /> to supported hashes
        /// </summary>
        private HashAlgorithm FromHash(int hash)
        {
            if (!Enum.IsDefined(typeof(HashAlgorithmTag), hash))
            {
                return HashAlgorithm.SHA1;
            }
            HashAlgorithmTag algorithm = (HashAlgorithmTag) hash;
            switch (algorithm)
            {
                case HashAlgorithmTag.MD5:
                    return HashAlgorithm.MD5;
                case HashAlgorithmTag.Sha1:
                    return HashAlgorithm.SHA1;
                case HashAlgorithmTag.RipeMD160:
                    return HashAlgorithm.RIPEMD160;
                // Tiger192 has no counterpart in HashAlgorithm here and is reported as SHA1.
                case HashAlgorithmTag.Tiger192:
                    return HashAlgorithm.SHA1;
                case HashAlgorithmTag.MD2:
                    return HashAlgorithm.MD2;
                case HashAlgorithmTag.Sha256:
                    return HashAlgorithm.SHA256;
                case HashAlgorithmTag.Sha384:
                    return HashAlgorithm.SHA384;
                case HashAlgorithmTag.Sha512:
                    return HashAlgorithm.SHA512;
                case HashAlgorithmTag.Sha224:
                    return HashAlgorithm.SHA224;
            }
            // Reached for defined tags with no case above, giving SHA1 like the undefined-number
            // branch.
            return HashAlgorithm.SHA1;
        }

        /// <summary>
        /// Read-only snapshot of one subkey, filled entirely in the constructor from a public key;
        /// unlike the outer class it keeps no ring and no algorithm type, only the algorithm name.
        /// </summary>
        public class SubKey
        {
            #region private fields

            private bool encryptionKey;
            private bool signingKey;
            private bool revoked;
            private long keyID;
            private string keyIDHex;
            private string  fingerprint;
            private string[] userIDs;
            private int keySize;
            private string  algorithm;
            private DateTime creationTime;
            private int validDays;
            private int version;

            #endregion

            public SubKey(PgpPublicKey key)
            {
                keyID = key.KeyId;
                keyIDHex = KeyPairInformation.KeyIdToHex(key.KeyId);
                byte[] fp = Hex.Encode(key.GetFingerprint());
                // Decodes the hex ASCII bytes with Encoding.UTF8, giving the same lowercase form
                // as the outer Fingerprint.
                fingerprint = Encoding.UTF8.GetString(fp, 0, fp.Length);
                IList userIdList = BaseLib.CreateArrayList();
                // When the key has no user IDs the array is empty, and UserId below then returns
                // an empty string.
                foreach (string userId in key.GetUserIds())
                {
                    userIdList.Add(userId);
                }
                userIDs = BaseLib.ToArray<string>(userIdList);
                creationTime = key.CreationTime;
                keySize = key.BitStrength;
                algorithm = KeyStore.GetAlgorithm(key.Algorithm);
                validDays = key.ValidDays;
                version = key.Version;
                revoked = key.IsRevoked();
                encryptionKey = key.IsEncryptionKey;
                // Usage flags are decided the same way as for the master key in the PublicRing
                // setter.
                signingKey = PGPLib.IsForVerification(key);
            }

            public bool EncryptionKey
            {
                get
                {
                    return encryptionKey;
                }
            }

            public bool SigningKey
            {
                get
                {
                    return signingKey;
                }
            }

            public bool Revoked
            {
                get
                {
                    return revoked;
                }
            }

            public long KeyID
            {
                get
                {
                    return keyID;
                }
            }

            public string  KeyIDHex
            {
                get
                {
                    return keyIDHex;
                }
            }

            public string  Fingerprint
            {
                get
                {
                    return fingerprint;
                }
            }

            public string[] UserIds
            {
                get
                {
                    return userIDs;
                }
            }

            /// <summary>
            /// The first User ID (or empty string if no user IDs are available)
            /// </summary>
            public string UserId
            {
                get
                {
                    if (userIDs.Length > 0)
                    {
                        return userIDs[0];
                    }
                    return "";
                }
            }

            public int KeySize
            {
                get
                {
                    return keySize;
                }
            }

            public string  Algorithm
            {
                get
                {
                    return algorithm;
                }
            }

            public DateTime CreationTime
            {
                get
                {
                    return creationTime;
                }
            }

            public int ValidDays
            {
                get
                {
                    return validDays;
                }
            }

            private int Version
            {
                get
                {
                    return version;
                }
            }
        }

    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace CalvoRia.Pgp
{

    /// <summary>
    /// Information about a single OpenPGP key pair. 
    /// </summary>
    [Serializable]
    public class KeyPairInformation
    {
		/// <summary>
		/// Converts Key Id long number to Key Id Hex String
		/// </summary>
		public static string KeyIdToHex(long keyId)
		{
			// "X" already yields uppercase hex. A negative id prints as 16 two's-complement
			// digits, so the last 8 are still its low 32 bits. For example 0x1234ABCD5678EF90
			// gives "5678EF90", and 0xABC gives "ABC" unpadded.
			string ret = keyId.ToString("X").ToUpper();
			// Ids with fewer than 8 hex digits come back as they are, with no leading zeros added.
			if (ret.Length < 8) return ret;
			return ret.Substring(ret.Length-8);
		}
       
       
		/// <summary>
		/// Arrays start empty, not null, so the getters return an empty array when no public ring
		/// was set or the key has no preferences.
		/// </summary>
		private string[] userIDs = new string[0];
        private Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing publicKeyRing = null;
        private Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing privateKeyRing = null;
		private CompressionAlgorithm[] compressions = new CompressionAlgorithm[0];
		private CypherAlgorithm[] ciphers = new CypherAlgorithm[0];
		private HashAlgorithm[] hashes = new HashAlgorithm[0];
		private long[] sigIds = new long[0];
		private bool encryptionKey = false;
        private bool signingKey = false;
        private bool revoked = false;
        private long keyID = 0;
        private string keyIDHex;
		private string fingerprint;
        private int keySize = 0;
		private string algorithm;
		private KeyAlgorithm algorithmType;
        private DateTime creationTime;
        private int validDays = 0;
        private int version = 0;

		/// <summary>
		/// Sub key lists are only appended to, so assigning a ring twice keeps the sub keys of the
		/// earlier ring as well.
		/// </summary>
		private ArrayList privateSubKeys = new ArrayList();
		private ArrayList publicSubKeys = new ArrayList();
	    
		/// <summary>
		/// Gets the list of preferred compression algorithms as specified on the signatures on the public key
        /// The list is always ordered starting from the most preferred one.
		/// </summary>
		public CompressionAlgorithm[] PreferredCompressions
	    {
		    get { return compressions; }
	    }
		/// <summary>
        /// Gets the list of cypher algorithms as specified by the signatures on the public key 
        /// The list is always ordered starting from the most preferred one.
		/// </summary>
		public CypherAlgorithm[] PreferredCyphers
        {
            get { return ciphers; }
        }
        /// <summary>
        /// Gets the list of hash algorithms as specified by the signatures on the public key.
        /// The list is always ordered starting from the most preferred one.
        /// </summary>
		public HashAlgorithm[] PreferredHashes
        {
            get { return hashes; }
        }
        /// <summary>
        /// Gets a list of IDs of keys that have signed this key, this field is available only when a public key is loaded
        /// </summary>
		public long[] SignedWithKeyIds
        {
            get { return sigIds; }
        }


		/// <summary>
		/// Sets or gets the wrapped public key ring.
		/// </summary>
		public Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing PublicRing
        {
            get { return publicKeyRing; }
            set
            {
                // The ring is stored before it is read, and a null value throws on the next line
                // after the field has already been replaced.
                publicKeyRing = value;

				// GetPublicKey() with no argument returns the first key of the ring, which is
				// taken here as the master key for every value below.
				Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey mainKey = publicKeyRing.GetPublicKey();

				keyID = mainKey.KeyId;
				keyIDHex = KeyIdToHex(mainKey.KeyId);
				// The hex encoder returns ASCII bytes, so decoding them as UTF-8 gives the
				// fingerprint as lowercase hex with no separators.
				fingerprint = CalvoRia.BC.BaseLib.UTF8GetString(Org.BouncyCastle.Utilities.Encoders.Hex.Encode(mainKey.GetFingerprint()));
				
				{
				    // User ids are copied into an array so that UserIds and UserId can read them
				    // by index.
				    IList tmpUserIDs = CalvoRia.BC.BaseLib.CreateArrayList();
				    System.Collections.IEnumerator it = mainKey.GetUserIds().GetEnumerator();
				    while (it.MoveNext())
				    {
				        string theId = (string) it.Current;
				        tmpUserIDs.Add(theId);
				    }

				    userIDs= CalvoRia.BC.BaseLib.ToArray<string>(tmpUserIDs);
				}

			    creationTime = mainKey.CreationTime;
				keySize = mainKey.BitStrength;
				algorithm = KeyStore.GetAlgorithm(mainKey.Algorithm);
				algorithmType = KeyStore.GetAlgorithmType(mainKey.Algorithm);
				validDays = mainKey.ValidDays;
				version = mainKey.Version;
				revoked = mainKey.IsRevoked();
				encryptionKey = mainKey.IsEncryptionKey;
                // Signing capability is decided by PGPLib.IsForVerification, while encryption
                // capability is read straight from the key.
                signingKey = PGPLib.IsForVerification(mainKey);

				//init sub keys
			    System.Collections.IEnumerator subIter = publicKeyRing.GetPublicKeys().GetEnumerator();
			    while (subIter.MoveNext())
			    {
			        Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey k = (Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey) subIter.Current;
			        // Every key in the ring except the master is kept as a sub key, in ring order.
			        if (!k.IsMasterKey)
					{
						SubKey sk = new SubKey(k);
						publicSubKeys.Add(sk);							
					}					
				}
				
				// These run last because each one reads PublicRing, which has to be assigned
				// before they are called.
				this.InitCompressions();
                this.InitCiphers();
                this.InitHashes();
                this.InitSignatures();						
            }
        }
        /// <summary>
        /// Initializes signatures for current key, by listing the keys that have signed it.        
        /// </summary>		
        private void InitSignatures()
        {
			IList sigs = CalvoRia.BC.BaseLib.CreateArrayList();
            // Every key in the ring is scanned, sub keys included, not only the master.
            System.Collections.IEnumerator keysIt = publicKeyRing.GetPublicKeys().GetEnumerator();
            while (keysIt.MoveNext())
            {
                Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey key = (Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey)keysIt.Current;
                // Only default certification signatures are listed; other certification levels and
                // binding signatures are not.
                System.Collections.IEnumerator keyIt = key.GetSignaturesOfType(Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature.DefaultCertification).GetEnumerator();
                while (keyIt.MoveNext())
                {
                    Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature sig = (Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature)keyIt.Current;
                    // Self-signatures are skipped, so only ids of other keys are collected. One
                    // signer who certified several user ids is listed once for each signature.
                    if (sig.KeyId != key.KeyId)
                    {
                        sigs.Add(sig);
                    }
                }
            }

			// When no signature from another key is found this is an empty array, not null.
			sigIds = new long[sigs.Count];
            for (int i = 0; i < sigs.Count; i++)
            {
				sigIds[i] = ((Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature)sigs[i]).KeyId;
            }
            
        }
        
		/// <summary>
		/// Returns true if this key pair has an encoding capable key (ie can be used for encoding messages);
		/// </summary>
		public bool EncryptionKey
	    {
		    get { return encryptionKey;}
	    }
		/// <summary>
		/// Returns true if this key pair has a signing capable key (ie can be used for signing messages/verifying signatures);
		/// </summary>
		public bool SigningKey
        {
            get { return signingKey; }
        }
        /// <summary>
        /// Indicates if the Key pair has been revoked, ie is unusable. This is true if the master key has been revoked.
        /// </summary>
		public bool Revoked
	    {
		    get { return revoked; }
	    }
        /// <summary>
        /// Indicates if there is a private key stored in the current KeyPairInformation object
        /// </summary>
		public bool HasPrivateKey
        {
            // Only the private ring decides this. The public ring may still be null at the same
            // time.
            get { return !(privateKeyRing == null); }
        }
        /// <summary>
		/// Sets or gets the wrapped private key ring.
        /// </summary>
		public Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing PrivateRing
        {
            get { return privateKeyRing; }
            set
            {
                // Assigning null clears the ring but keeps sub keys added by an earlier
                // assignment.
                privateKeyRing = value;
				if (value != null) 
				{
                    System.Collections.IEnumerator subIter = privateKeyRing.GetSecretKeys().GetEnumerator();
										
                    while (subIter.MoveNext())
                    {
                        Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey k = (Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey)subIter.Current;
						if (!k.IsMasterKey)
						{
							// A sub key is built from the public part of the secret key, so the
							// same SubKey type is used for public and private lists.
							SubKey sk = new SubKey(k.PublicKey);
							privateSubKeys.Add(sk);
						}					
					}
				}
            }
        }
		/// <summary>
		/// Returns a list of subkeys for this key pair
		/// </summary>
		public SubKey[] PublicSubKeys
        {
			get 
			{
				// A new array is built on every call, so callers cannot change the internal list
				// through it.
				return CalvoRia.BC.BaseLib.ToArray<SubKey>(publicSubKeys);
			}
        }
		/// <summary>
		/// Returns a list of private subkeys (ie list of subkeys where there is a private part)
		/// </summary>
		public SubKey[] PrivateSubKeys
        {
			get
			{
				return CalvoRia.BC.BaseLib.ToArray<SubKey>(privateSubKeys);
			}
        }
		/// <summary>
		/// Returns the ID (long) of the master key that is wrapped in this KeyPair
		/// </summary>
		public long KeyId
        {
            get { return keyID; }
        }
		public string KeyIdHex
        {
            get { return keyIDHex; }
        }
		/// <summary>
		/// Returns the wrapped master key fingerprint
		/// </summary>
		public string Fingerprint
        {
            get { return fingerprint; }
        }
        /// <summary>
        /// Gets all UserIDs added to this KeyPair, master key can have 0 or many User Ids 
        /// </summary>
		public string[] UserIds
        {
            get { return userIDs; }
        }
        /// <summary>
        /// Gets the first user id from the userIDs field or the empty string if no such exist
        /// </summary>
		public string UserId
        {
            get
            {
				// An empty string, not null, is returned when the master key has no user id.
				if (userIDs.Length > 0) return userIDs[0];
				else return "";
            }
        }
        /// <summary>
        /// Gets the size in bits of the master key of this KeyPair 
        /// </summary>
		public int KeySize
        {
            get { return keySize; }
        }
        /// <summary>
        /// Gets the algorithm used to generate this KeyPair.
        /// </summary>
		public string Algorithm
        {
            get { return algorithm; }
        }
		/// <summary>
		/// Gets the Algorithm type enumeration of this key
		/// </summary>
		public KeyAlgorithm AlgorithmType
        {
            get { return algorithmType; }
        }
		/// <summary>
		/// Gets the time when this key was created.
		/// </summary>
		public DateTime CreationTime
        {
            get { return creationTime; }
        }
		/// <summary>
        /// Gets the expiration time of this key, for those keys with no expiration set the value is DateTime.MaxValue.
		/// </summary>
		public DateTime ExpirationTime
        {
            get {
                // A positive ValidDays counts from creation time. For example, created on day 0
                // with 365 valid days, the key expires 365 days later. Zero or less means it never
                // expires.
                if (validDays > 0) return creationTime.AddDays(validDays);
                else return DateTime.MaxValue;
            }
        }
		/// <summary>
		/// Gets the number of days this key is valid. If 0 is returned the key has no expiration.
		/// See ExpirationTime for more information
		/// </summary>
		public int ValidDays
        {
            get { return validDays; }
        }
		private int Version
	    {
		    get { return version; }
	    }

		/// <summary>
		/// Indicates if a public key is a legacy (version 3) key.
		/// </summary>
		public bool IsLegacyRSAKey 
		{
			// The ring is read again here, unlike the cached version field, and this throws when
			// no public ring was set.
			get { return  publicKeyRing.GetPublicKey().Version == 3; }
		}
		/// <summary>
		/// Stores the public key contained in this object to a file
		/// </summary>
		/// <param name="fileName">The name of the result file</param>
		/// <param name="asciiArmored">Indicates if the file should be encoded as ASCII (Base64) or a binary</param>
		/// <exception cref="System.IO.IOException">Thrown if operation failed due to IO issues (access problems, file not found etc.)</exception>
		public void ExportPublicKey(string fileName, bool asciiArmored)		
		{
			// No check is made here for a missing public ring; the null goes on to KeyStore.
			KeyStore.ExportPublicKeyRing(PublicRing,fileName,asciiArmored); 
		}
		/// <summary>
		/// Stores the private key ring contained in this object to a file
		/// </summary>
		/// <param name="fileName">The name of the result file</param>
		/// <param name="asciiArmored">Indicates if the file should be encoded as ASCII (Base64) or a binary</param>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPrivateKeyException">Thrown if there is no private key in this key pair.</exception>
        /// <exception cref="System.IO.IOException">Thrown if operation failed due to IO issues (access problems, file not found etc.)</exception>		
		public void ExportPrivateKey(string fileName, bool asciiArmored)
		{
		    // Checked first so that a key pair with only a public part gives a library exception,
		    // not a null reference.
		    if (!HasPrivateKey)
		    {
                throw new CalvoRia.Pgp.Exceptions.WrongPrivateKeyException("No private key was loaded in this KeyPair object");
		    }

		    KeyStore.ExportPrivateKeyRing(PrivateRing,fileName, asciiArmored);
		}
		/// <summary>
		/// Stores the public key contained in this object to a stream
		/// </summary>
		/// <param name="toStream">The destination output stream </param>
		/// <param name="asciiArmored">Indicates if the file should be encoded as ASCII (Base64) or a binary</param>
        /// <exception cref="System.IO.IOException">Thrown if operation failed due to IO issues (access problems, file not found etc.)</exception>		
		public void ExportPublicKey(System.IO.Stream toStream, bool asciiArmored)		
		{
			KeyStore.ExportPublicKeyRing(PublicRing,toStream,asciiArmored); 
		}
		/// <summary>
		/// Stores the private key ring contained in this object to a stream
		/// </summary>
		/// <param name="toStream">The destination output stream </param>
		/// <param name="asciiArmored">Indicates if the file should be encoded as ASCII (Base64) or a binary</param>
		/// <exception cref="CalvoRia.Pgp.Exceptions.WrongPrivateKeyException">Thrown if there is no private key in this key pair.</exception>
        /// <exception cref="System.IO.IOException">Thrown if operation failed due to IO issues (access problems, file not found etc.)</exception>		
		public void ExportPrivateKey(System.IO.Stream toStream, bool asciiArmored)
		{
			if (!HasPrivateKey)
			{
				throw new CalvoRia.Pgp.Exceptions.WrongPrivateKeyException("No private key was loaded in this KeyPair object");
			}

			KeyStore.ExportPrivateKeyRing(PrivateRing,toStream, asciiArmored);

		}
		/// <summary>
		/// Gets the public key ring as a byte array
		/// </summary>
		/// <returns>The PGP public key ring as a byte array</returns>
		public byte[] ExportPublicKeyAsBytes()
		{
			// Throws a null reference when no public ring was set.
			return PublicRing.GetEncoded();
		}
		/// <summary>
		/// Gets the public key as a memory stream
		/// </summary>
		/// <returns>The PGP public key ring as a stream</returns>
		public System.IO.Stream ExportPublicKeyAsStream()
		{
			// The stream begins at position 0 over a fresh copy of the encoding. The caller owns
			// it and must dispose it.
			return new System.IO.MemoryStream(PublicRing.GetEncoded());
		}
		/// <summary>
        /// Returns the private key ring stored in the KeyPairInformation as a byte array
		/// </summary>
		/// <returns>The PGP private key ring as a byte array</returns>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPrivateKeyException">Thrown if there is no private key in this key pair.</exception>
		public byte[] ExportPrivateKeyBytes()
		{
			if (!HasPrivateKey)
			{
				throw new CalvoRia.Pgp.Exceptions.WrongPrivateKeyException("No private key was loaded in this KeyPair object");
			}
		
			return PrivateRing.GetEncoded();
		}

		/// <summary>
        /// Returns the private key stored in the KeyPairInformation as a stream
		/// </summary>
		/// <returns>The PGP private key ring as a stream</returns>
		/// <exception cref="CalvoRia.Pgp.Exceptions.WrongPrivateKeyException">Thrown if there is no private key in this key pair.</exception>
		public System.IO.Stream ExportPrivateKeyStream()
		{
			if (!HasPrivateKey)
			{
				throw new CalvoRia.Pgp.Exceptions.WrongPrivateKeyException("No private key was loaded in this KeyPair object");
			}

			return new System.IO.MemoryStream(PrivateRing.GetEncoded());
		}
		/// <summary>
        /// Stores the current key pair to a file
		/// </summary>
		/// <param name="outputFileName">The name of the result file</param>
		/// <param name="asciiArmored">Indicates if the file should be encoded as ASCII (Base64) or a binary</param>
        /// <exception cref="System.IO.IOException">Thrown if operation failed due to IO issues (access problems, file not found etc.)</exception>		
		public void ExportKeyPair(string outputFileName, bool asciiArmored)
		{
			// File.Create overwrites an existing file. The using block closes the file even when
			// encoding throws.
			using (System.IO.Stream outStr = System.IO.File.Create(outputFileName))
			{
				ExportKeyPair(outStr, asciiArmored);
			}
		}		
		/// <summary>
        /// Stores the current key pair to a stream
		/// </summary>
		/// <param name="outStream">The result stream. The caller is responsible to close it after</param>
		/// <param name="asciiArmored">Indicates if the stream should be encoded as ASCII (Base64) or a binary</param>
        /// <exception cref="System.IO.IOException">Thrown if operation failed due to IO issues (access problems, file not found etc.)</exception>		
		public void ExportKeyPair(System.IO.Stream outStream, bool asciiArmored)
		{
			// The private ring is written before the public one. A pair with no private part
			// writes only the public ring.
			if (privateKeyRing != null)
			{
				if (asciiArmored)
				{
					// Each ring gets its own armor block. Disposing the armored stream writes the
					// footer for that block, so with armor on the output holds two separate
					// armored blocks.
					using (System.IO.Stream aOut = new Org.BouncyCastle.Bcpg.ArmoredOutputStream(outStream))
                    {
                    	privateKeyRing.Encode(aOut);
                   	}
				}
				else
				{				
                    // Binary rings are written one after the other with no separator.
                    privateKeyRing.Encode(outStream);
   	            }
			}

			if (asciiArmored)
			{
				using (System.IO.Stream aOut = new Org.BouncyCastle.Bcpg.ArmoredOutputStream(outStream))
				{
					// Nothing here checks for a missing public ring, so a pair holding only a
					// private ring throws at this point after the private part has already been
					// written.
					publicKeyRing.Encode(aOut);
				}
			}
			else
			{
				publicKeyRing.Encode(outStream);
			}
		}
		/// <summary>
		/// Checks if a given password is valid
		/// </summary>
        /// <param name="password">The checked password. Can be null, in this case the empty string is assumed.</param>
		/// <returns>True if the password is valid</returns>
        /// <exception cref="CalvoRia.Pgp.Exceptions.WrongPrivateKeyException">Thrown if there is no private key for the current key pair, preventing further operation.</exception>		
		public bool CheckPassword(string password)
		{	
			if (!HasPrivateKey) 
			{
				throw new CalvoRia.Pgp.Exceptions.WrongPrivateKeyException("There is no private key in this key pair.");
			}
			// A null password is treated as empty, so a key protected with an empty passphrase
			// passes for null.
			if (password == null) 
			{
				password = "";
			}
			try 
			{			
				// Only the master secret key is tried. A PgpException from a wrong passphrase
				// becomes false, and any other exception reaches the caller.
				privateKeyRing.GetSecretKey().ExtractPrivateKey(password.ToCharArray());
				return true;
			}
			catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException)
			{
				return false;
			}
		}
		/// <summary>
		/// Checks if the key is expired at this time
		/// </summary>
		/// <returns>True if the key is expired</returns>
		public bool IsExpired
	    {
		    get
		    {
			    // Zero or negative valid days means no expiry, which matches ExpirationTime
			    // returning DateTime.MaxValue.
			    if (validDays <= 0)
			    {
				return false; // ie key will never expire
			    }
			    else
			    {
				    DateTime expireDate = creationTime.AddDays(validDays);
				    // The expiry instant itself still counts as valid, so the key is expired only
				    // strictly after it. Creation time is compared with local Now as it is stored,
				    // with no time zone conversion.
				    int compare = DateTime.Compare(expireDate, System.DateTime.Now);
				    if (compare >= 0) 
				    {
					    return false; //key has not expired yet
				    }
				    else
				    {
					    return true;
				    }
			    }
		    }
	    }

		/// <summary>
		/// Checks if the key will be expired on the given date
		/// </summary>
		/// <returns>True if the key will be expired</returns>		
		public bool IsExpiredOnDate(System.DateTime date)
		{
			
			if (validDays <= 0)
			{
				return false; // ie key will never expire
			}
			else
			{
				DateTime expireDate = creationTime.AddDays(validDays);
				// This uses the same rule as IsExpired, but against the given date: on the expiry
				// instant the key is not yet expired.
				int compare = DateTime.Compare(expireDate, date);
				if (compare >= 0) 
				{
					return false; //key has not expired yet
				}
				else
				{
					return true;
				}
			}			
		}
        /// <summary>
        /// Gets the trust level of the current KeyPairInformation
        /// </summary>
	    public TrustLevel Trust
	    {
		    get
		    {
			    // Owning the private key is always treated as full trust, without reading any
			    // trust packet.
			    if (HasPrivateKey) return TrustLevel.Trusted;

			    // Trust data comes only from a trust packet on the master key. When there is none,
			    // the result is None.
			    byte[] data = publicKeyRing.GetPublicKey().GetTrustData();
			    if (data != null)
			    {
				    // Only the first byte is read. Below 60 means None, 60 to 119 means Marginal,
				    // and 120 or more means Trusted. For example, 90 gives Marginal.
				    byte b = data[0];
				    if (b < 60)
				    {
					    return TrustLevel.None;
				    }
				    else if (b < 120)
				    {
					    return TrustLevel.Marginal;
				    }
				    else
				    {
					    return TrustLevel.Trusted;
				    }

			    }
			    return TrustLevel.None;
		    }
	    }
        
        
        /// <summary>
        /// Initializes the signature cipher info by parsing the signatures of the key. 
        /// </summary>
        private void InitCiphers()
        {
			// When several signatures carry preferences, each one replaces the array, so the last
			// one in signature order wins.
			System.Collections.IEnumerator sigIter = PublicRing.GetPublicKey().GetSignatures().GetEnumerator();
			while (sigIter.MoveNext()) 
			{
                Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature sig = (Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature)sigIter.Current;
				if (sig.GetHashedSubPackets() != null && sig.GetHashedSubPackets().GetPreferredSymmetricAlgorithms() != null)
				{
					int[] alg = sig.GetHashedSubPackets().GetPreferredSymmetricAlgorithms();
                    // The array keeps the order of the signature packet, most preferred first, and
                    // has one entry per raw value.
                    ciphers = new CypherAlgorithm[alg.Length];
                    for (int i = 0; i < alg.Length; i++)
                    {
                        ciphers[i] = FromCipher(alg[i]);
                    }
				}
			}

		}

		/// <summary>
        /// Initializes the compressions info by parsing the signatures of the key. 
		/// </summary>
		private void InitCompressions()
		{
			// As with the ciphers, the last signature that carries compression preferences decides
			// the result.
			System.Collections.IEnumerator sigIter = PublicRing.GetPublicKey().GetSignatures().GetEnumerator();
			while (sigIter.MoveNext()) 
			{
                Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature sig = (Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature)sigIter.Current;
				if (sig.GetHashedSubPackets() != null && sig.GetHashedSubPackets().GetPreferredCompressionAlgorithms() != null)
				{
					int[] alg = sig.GetHashedSubPackets().GetPreferredCompressionAlgorithms();
                    compressions = new CompressionAlgorithm[alg.Length];
                    for (int i = 0; i < alg.Length; i++)
                    {
                        compressions[i] = FromCompression(alg[i]);
                    }
				}
			}			
		}
		/// <summary>
		/// Initializes the hash cipher info by parsing the signatures of the key. 
		/// </summary>
		private void InitHashes()
		{
			// As with the ciphers, the last signature that carries hash preferences decides the
			// result.
			System.Collections.IEnumerator sigIter = PublicRing.GetPublicKey().GetSignatures().GetEnumerator();
			while (sigIter.MoveNext()) 
			{
                Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature sig = (Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature)sigIter.Current;
				if (sig.GetHashedSubPackets() != null && sig.GetHashedSubPackets().GetPreferredHashAlgorithms() != null)
				{
					int[] alg = sig.GetHashedSubPackets().GetPreferredHashAlgorithms();
                    hashes = new HashAlgorithm[alg.Length];
                    for (int i = 0; i < alg.Length; i++)
                    {
                        hashes[i] = FromHash(alg[i]);
                    }
				}
			}			
		}

        /// <summary>
        /// Converts the raw cipher definition from a PGP signature to a user friendly enumeration
        /// </summary>
        /// <param name="cipher">Raw cipher defintion on the signature</param>
        /// <returns>The friendly enumeration representation</returns>
        private CypherAlgorithm FromCipher(int cipher)
        {
            // Values the library does not define, and defined ones with no case below, all fall
            // back to CAST5. The array therefore always keeps the length of the raw list, but an
            // unknown entry cannot be told apart from a real CAST5.
            if (Enum.IsDefined(typeof(Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag), cipher))
            {
                Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag sym = (Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag)cipher;
                switch (sym)
                {
                    case Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Aes128:
                        return CypherAlgorithm.AES_128;
                    case Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Aes192:
                        return CypherAlgorithm.AES_192;
                    case Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Aes256:
                        return CypherAlgorithm.AES_256;
                    case Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Blowfish:
                        return CypherAlgorithm.BLOWFISH;
                    case Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.TripleDes:
                        return CypherAlgorithm.TRIPLE_DES;
                    case Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Twofish:
                        return CypherAlgorithm.TWOFISH;
                    case Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Safer:
                        return CypherAlgorithm.SAFER;
                    case Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Cast5:
                        return CypherAlgorithm.CAST5;
                    case Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Des:
                        return CypherAlgorithm.DES;
                    case Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Idea:
                        return CypherAlgorithm.IDEA;
                    default:
                        return CypherAlgorithm.CAST5;

                }
            }
            else return CypherAlgorithm.CAST5;
        }
        /// <summary>
        /// Converts the raw compression algorithm definition from a signature to a friendly enumeration
        /// </summary>
        /// <param name="compression">Raw compression defintion from the signature</param>
        /// <returns>Compression algorithm</returns>
        private CompressionAlgorithm FromCompression(int compression)
        {
            // Undefined or unmapped compression values are reported as ZIP.
            if (Enum.IsDefined(typeof(Org.BouncyCastle.Bcpg.CompressionAlgorithmTag), compression))
            {
                Org.BouncyCastle.Bcpg.CompressionAlgorithmTag compressionAlgorithmTag = (Org.BouncyCastle.Bcpg.CompressionAlgorithmTag)compression;
                switch (compressionAlgorithmTag)
                {
                    case Org.BouncyCastle.Bcpg.CompressionAlgorithmTag.BZip2:
                        return CompressionAlgorithm.BZIP2;
                    case Org.BouncyCastle.Bcpg.CompressionAlgorithmTag.Zip:
                        return CompressionAlgorithm.ZIP;
                    case Org.BouncyCastle.Bcpg.CompressionAlgorithmTag.ZLib:
                        return CompressionAlgorithm.ZLIB;
                    case Org.BouncyCastle.Bcpg.CompressionAlgorithmTag.Uncompressed:
                        return CompressionAlgorithm.UNCOMPRESSED;

                    default:
                        return CompressionAlgorithm.ZIP;

                   
                }

            }
            else return CompressionAlgorithm.ZIP; //assume ZIP
           
        }

        /// <summary>
        /// Converts the raw hash algorithm from a PGP sigature definition to a friendly algorithm enumeration
        /// </summary>
        /// <param name="hash">The raw definition of the algorithm </param>
        /// <returns>HashAlgorithm</returns>
        private HashAlgorithm FromHash(int hash)
        {
            // Undefined or unmapped hash values are reported as SHA1.
            if (Enum.IsDefined(typeof(Org.BouncyCastle.Bcpg.HashAlgorithmTag), hash))
            {
                Org.BouncyCastle.Bcpg.HashAlgorithmTag hashAlg = (Org.BouncyCastle.Bcpg.HashAlgorithmTag)hash;
                switch (hashAlg)
                {
                    case Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha1:
                        return HashAlgorithm.SHA1;
                    case Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha224:
                        return HashAlgorithm.SHA224;
                    case Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha256:
                        return HashAlgorithm.SHA256;
                    case Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha384:
                        return HashAlgorithm.SHA384;
                    case Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha512:
                        return HashAlgorithm.SHA512;
                    case Org.BouncyCastle.Bcpg.HashAlgorithmTag.RipeMD160:
                        return HashAlgorithm.RIPEMD160;
                    case Org.BouncyCastle.Bcpg.HashAlgorithmTag.MD5:
                        return HashAlgorithm.MD5;
                    case Org.BouncyCastle.Bcpg.HashAlgorithmTag.MD2:
                        return HashAlgorithm.MD2;
                    default:
                        return HashAlgorithm.SHA1;
                }
            }
            else return HashAlgorithm.SHA1;
        }        
		/// <summary>
		/// Contains information about a key that is inside a key ring
		/// </summary>
		public class SubKey
		{	
		
			private bool encryptionKey = false;
            private bool signingKey = false;
            private bool revoked = false;
            private long keyID = 0;
			private string keyIDHex = "";
            private string fingerprint = "";
            private string[] userIDs;
            private int keySize = 0;
			private string algorithm = "";
            private DateTime creationTime;
            private int validDays = 0;
            private int version = 0;

			/// <summary>
			/// The same values as the outer class are read from the key given, except the algorithm
			/// type and the signature preferences.
			/// </summary>
			public SubKey(Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey key)
			{
				keyID = key.KeyId;					
				keyIDHex = KeyIdToHex(key.KeyId);
                byte[] fp       =   Org.BouncyCastle.Utilities.Encoders.Hex.Encode(key.GetFingerprint());
                // This decodes the hex bytes directly, with the same lowercase hex result as the
                // master fingerprint.
                fingerprint     =   Encoding.UTF8.GetString(fp, 0, fp.Length);

                {
                    IList tmpUserIDs = CalvoRia.BC.BaseLib.CreateArrayList();
                    System.Collections.IEnumerator it = key.GetUserIds().GetEnumerator();
                    while (it.MoveNext())
                    {
                        string theId = (string)it.Current;
                        tmpUserIDs.Add(theId);
                    }

                    // Sub keys usually carry no user ids, so this is normally an empty array, and
                    // UserId then returns "".
                    userIDs = CalvoRia.BC.BaseLib.ToArray<string>(tmpUserIDs);
                }

			    creationTime = key.CreationTime;
                keySize = key.BitStrength;
                algorithm = KeyStore.GetAlgorithm(key.Algorithm);
                validDays = key.ValidDays;
                version = key.Version;
                revoked = key.IsRevoked();
                encryptionKey = key.IsEncryptionKey;
                signingKey = PGPLib.IsForVerification(key);
				
			}
			public bool EncryptionKey
            {
                get { return encryptionKey; }
            }
			public bool SigningKey
            {
                get { return signingKey; }
            }
			public bool Revoked
            {
                get { return revoked; }
            }
			public long KeyID
            {
                get { return keyID; }
            }
			public string KeyIDHex
            {
                get { return keyIDHex; }
            }
			public string Fingerprint
            {
                get { return fingerprint; }
            }

			public string[] UserIds
            {
                get { return userIDs; }
            }
           
			public string UserId
            {
				get
                {
					if (userIDs.Length > 0) return userIDs[0];
					else return "";
            	}
			}
			public int KeySize
            {
                get { return keySize; }
            }
			public string Algorithm
            {
                get { return algorithm; }
            }
			public DateTime CreationTime
            {
                get { return creationTime; }

            }
		public int ValidDays
            {
                get { return validDays; }
            }
		private int Version
	    {
		    get { return version; }
	    }

		}
    }
}

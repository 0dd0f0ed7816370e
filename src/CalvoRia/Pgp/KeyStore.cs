using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Text.RegularExpressions;

using CalvoRia.Util;
using CalvoRia.BC;
using CalvoRia.BC.Cipher;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Math;
using CalvoRia.Pgp.Exceptions;
namespace CalvoRia.Pgp
{
    /// <summary>
    /// Represents a container for various types of PGP keys.
    ///  	
    /// Allows one to create key store in memory or from external file.  If the key store
    /// is marked as in memory then only in memory operations are supported.
    /// </summary>
    [Serializable]
    public class KeyStore
    {
        #region byte attributes
        private bool inMemory = false;
        public event SaveHandler OnSave;
        #endregion
        #region handlers
        public delegate void SaveHandler(KeyStore store, System.EventArgs e);
        #endregion

        #region Member Fields
        public const string ELGAMAL = "ELGAMAL";
        public const string DSA = "DSA";
        public const string RSA = "RSA";
        public const string EC = "EC";

        private string keystoreFileName = string.Empty;
        private string keystorePassword = string.Empty;

        private bool autoSave = true;
        private bool backupOnSave = true;
        private bool partialMatch = true;

        private DateTime pubModifiedDate;
        private DateTime secModifiedDate;
        internal IDictionary keys = BaseLib.CreateHashtable();
        internal PgpPublicKeyRingBundle pubCollection = new PgpPublicKeyRingBundle(BaseLib.CreateArrayList());
        internal PgpSecretKeyRingBundle secCollection = new PgpSecretKeyRingBundle(BaseLib.CreateArrayList());
        private bool pgp6Compatible;

        /// <summary>
        /// Accepts 7 or 8 hex digits with an optional lowercase 0x prefix. User-id lookups fall
        /// back to hex ids only when this matches.
        /// </summary>
        private Regex regexHex = new Regex("^(0x)?[A-Fa-f0-9]{7,8}$");

        #region lookup maps
        private IDictionary userIds = BaseLib.CreateHashtable();
        private IDictionary keyHexIds = BaseLib.CreateHashtable();
        #endregion
        #endregion

        /// <summary>
        /// True by default. Means that user ids are matched partially when searching for keys.
        /// </summary>
        public bool PartialMatchUserIds
        {
            get { return partialMatch; }
            set { partialMatch = value; }
        }

        /// <summary>
        /// Static method to create a key store in memory
        /// </summary>
        /// <returns></returns>
        public static KeyStore OpenInMemory()
        {
            KeyStore store = new KeyStore();

            return store;
        }

        /// <summary>
        ///  Static method to create a key store from external file.
        /// </summary>
        /// <param name="fileName">Internal key store file name.</param>
        /// <param name="passphrase">Passphrase to decrypt key blocks.</param>
        /// <returns>The PGP key store.</returns>
        public static KeyStore OpenFile(string keystoreFile, string keystorePassword)
        {
            KeyStore store = new KeyStore(keystoreFile, keystorePassword);

            return store;
        }

        #region Constructors
        /// <summary>
        ///  Default constructor.
        /// </summary>
        public KeyStore()
        {
            inMemory = true;
        }

        /// <summary>
        ///  Constructor for internal file key store.
        /// </summary>
        /// <param name="keystoreFileName">Internal key store file name.</param>
        /// <param name="keystorePassword">Passphrase to decrypt key blocks.</param>
        public KeyStore(string keystoreFileName, string keystorePassword)
        {
            // The full path is stored, so later relative-path changes of the working directory do
            // not affect Save.
            FileInfo file = new FileInfo(keystoreFileName);

            this.keystoreFileName = file.FullName;

            if (keystorePassword == null)
            {
                keystorePassword = string.Empty;
            }

            this.keystorePassword = keystorePassword;

            // A missing or zero-length file starts an empty store. The first Save creates it with
            // the current time as both modification dates.
            if (!file.Exists || file.Length == 0)
            {
                pubModifiedDate = secModifiedDate = DateTime.Now;
            }
            else
            {
                using (Stream input = File.OpenRead(keystoreFileName))
                {
                    // The file must be in the saved-store layout (literal or encrypted packets).
                    // Bare exported key rings are not read by this constructor.
                    LoadFromStreamInternal(input, keystorePassword);

                    On_LoadKeys();
                }
            }
        }
        #endregion

        #region methods

        #region maintenance

        /// <summary>
        ///  Remove all the keys both public and private
        /// </summary>
        public void Purge()
        {
            // Clears every index and both collections. When AutoSave is on, the now empty store is
            // written to the file.
            keyHexIds.Clear();
            keys.Clear();
            pubCollection = new PgpPublicKeyRingBundle(BaseLib.CreateArrayList());
            secCollection = new PgpSecretKeyRingBundle(BaseLib.CreateArrayList());
            userIds.Clear();

            if (autoSave)
                Save();
        }

        /// <summary>
        /// Gets the materialized version of the key store
        /// </summary>
        /// <returns>An array of KeyPairInformation</returns>
        public KeyPairInformation[] GetKeys()
        {
            IList keysList = BaseLib.CreateArrayList(keys.Values);
            return BaseLib.ToArray<KeyPairInformation>(keysList);
        }

        bool GeneratePgp6CompatibleKeys
        {
            set { pgp6Compatible = value; }
            get { return pgp6Compatible; }
        }

        /// <summary>
        /// Returns true if the key store is in memory
        /// </summary>
        public bool IsInMemory
        {
            get { return inMemory; }
        }

        /// <summary>
        /// Returns the file name of the persisted key store file
        /// </summary>
        public string FileName
        {
            get { return keystoreFileName; }
        }

        /// <summary>
        /// Returns the password that is used to protect the private keys when writing them to a file
        /// </summary>
        public string Password
        {
            get { return keystorePassword; }
        }

        /// <summary>
        /// True by default. Means that the key store is being saved automatically after each change to the internal data.
        /// If false the key store will be saved only when Save() method is called manually(File based one only.) or the dispose method is called.
        /// </summary>
        public bool AutoSave
        {
            get { return autoSave; }
            set { autoSave = value; }
        }

        /// <summary>
        ///  True by default. Ignored if AutoSave=false and Save() is called manually. 
        ///  The key store manager will make a backup of the current key store, before writing the new one to file.
        /// </summary>
        public bool BackupOnSave
        {
            get { return backupOnSave; }
            set { backupOnSave = value; }
        }

        /// <summary>
        /// Replaces the whole secret collection without touching the lookup maps. On_LoadKeys must
        /// follow.
        /// </summary>
        void LoadSecretKeysData(byte[] keysBytes)
        {
            secCollection = new PgpSecretKeyRingBundle(keysBytes);
        }

        void LoadPublicKeysData(byte[] keysBytes)
        {
            pubCollection = new PgpPublicKeyRingBundle(keysBytes);
        }

        /// <summary>
        /// Returns the list of all user id's
        /// </summary>
        public string[] UserIds
        {
            get
            {
                IList userIdsList = BaseLib.CreateArrayList(userIds.Keys);
                return BaseLib.ToArray<string>(userIdsList);
            }
        }

        /// <summary>
        /// Returns the list of Id's for all the keys in the store. 
        /// </summary>
        public string[] HexKeyIds
        {
            get
            {
                IList keyIdsList = BaseLib.CreateArrayList(keyHexIds.Keys);
                return BaseLib.ToArray<string>(keyIdsList);
            }
        }

        /// <summary>
        /// Returns the first Key Owner's key Id with a specified user id
        /// </summary>
        /// <param name="userId">The key owner's user id</param>
        /// <returns>Long representing the Key Id of the key with the specified user id</returns>
        public long GetKeyIdForUserId(string userId)
        {
            // Returns the first key id recorded for the user id (an exact key into the map, with
            // no partial matching), or -1 when the id is unknown.
            if (userIds[userId] != null)
            {
                IList lst = (IList)userIds[userId];
                return (long)lst[0];
            }

            return -1;
        }

        /// <summary>
        /// Returns the key Id for a specified hexadecimal Id
        /// </summary>
        /// <param name="keyIdHex">The key Id in hex format</param>
        /// <returns>Long representing the key Id of the key with the specified hexadecimal Id</returns>
        public long GetKeyIdForKeyIdHex(string keyIdHex)
        {
            if (keyHexIds[keyIdHex] != null)
            {
                IList lst = (IList)keyHexIds[keyIdHex];
                return (long)lst[0];
            }

            return -1;
        }

        /// <summary>
        /// Provides the Encoded version of the collection of secret keys.
        /// </summary>
        /// <returns></returns>
        public byte[] GetSecretKeysData()
        {
            return secCollection.GetEncoded();
        }

        /// <summary>
        /// Provides the Encoded version of the collection of public keys. 
        /// </summary>
        /// <returns></returns>
        public byte[] GetPublicKeysData()
        {
            return pubCollection.GetEncoded();
        }
        #endregion

        #region Get Keys
        /// <summary>
        /// Gets the public keys that match the specified user id
        /// </summary>
        /// <param name="userId">The requested user Id</param>
        /// <returns>Byte[] of public keys matching the specified user Id</returns>
        public byte[] GetPublicKeysWithUserId(string userId)
        {
            ICollection pubRingCol = GetPublicKeyRingCollection(userId);
            if (pubRingCol.Count == 0 && regexHex.IsMatch(userId))
            {
                String hexUserId = normalizeHexId(userId);
                return GetPublicKeyWithKeyId(GetKeyIdForKeyIdHex(hexUserId));
            }

            PgpPublicKeyRingBundle pubCol = new PgpPublicKeyRingBundle(pubRingCol);
            return pubCol.GetEncoded();
        }

        /// <summary>
        /// Gets the public keys that match the specified Long Key Id
        /// </summary>
        /// <param name="keyId">The requested key Id</param>
        /// <returns>Byte[] containing the public keys matching the specified Id</returns>
        public byte[] GetPublicKeyWithKeyId(long keyId)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);
            return pubRing.GetEncoded();
        }

        #endregion

        #region Import Keys

        /// <summary>
        /// Reads the public key from the specified file and adds it to the key store
        /// </summary>
        /// <param name="publicKeyFile">File containing public keys you wish to be imported</param>
        /// <returns>KeyPairInformation instance which represents the key you imported. 
        /// Returns <b><i>null</i></b> if there is no appropriate key.
        /// </returns>     
        public KeyPairInformation ImportPublicKey(FileInfo publicKeyFile)
        {
            if(publicKeyFile == null)
            {
                throw new ArgumentNullException("publicKeyFile");
            }

            return ImportPublicKey(publicKeyFile.FullName);
        }

        /// <summary>
        /// Reads the public key from the specified file and adds it to the key store
        /// </summary>
        /// <param name="publicKeyFileName">Filename containing public keys you wish to be imported</param>
        /// <returns>KeyPairInformation instance (<See cref="CalvoRia.Pgp.KeyPairInformation"></See>) containting information about the imported key.
        /// Returns <b><i>null</i></b> if there is no appropriate key.
        /// </returns>
        public KeyPairInformation ImportPublicKey(string publicKeyFileName)
        {
            KeyPairInformation imported = null;
              
            using (Stream _in = File.OpenRead(publicKeyFileName))
            {
                imported = ImportPublicKey(_in);
            }
            
            return imported;
        }

        /// <summary>
        /// Reads the private key from the specified file and adds it to the key store
        /// The private key password will be left unset.
        /// </summary>
        /// <param name="privateKeyFileName">Filename containing the private key you wish to import</param>
        /// <returns>KeyPairInformation instance which represents the key you imported. 
        /// Returns <b><i>null</i></b> if there is no appropriate key.
        /// </returns>        
        public KeyPairInformation ImportPrivateKey(String privateKeyFileName)
        {
            return ImportPrivateKey(privateKeyFileName, null);
        }

        /// <summary>
        /// Reads the private key from the specified file and adds it to the key store
        /// </summary>
        /// <param name="privateKeyFile">File containing the private key you wish to import</param>
        /// <returns>KeyPairInformation instance which represents the key you imported. 
        /// Returns <b><i>null</i></b> if there is no appropriate key.
        /// </returns>
        public KeyPairInformation ImportPrivateKey(FileInfo privateKeyFile)
        {
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }

            return ImportPrivateKey(privateKeyFile.FullName, null);
        }

        /// <summary>
        /// Reads the private key from the specified file and adds it to the key store
        /// </summary>
        /// <param name="privateKeyFile">File containing the private key you wish to import</param>
        /// <param name="password">The password to use in order to secure and sign the key</param>
        /// <returns>KeyPairInformation instance which represents the key you imported. 
        /// Returns <b><i>null</i></b> if there is no appropriate key.
        /// </returns>
        public KeyPairInformation ImportPrivateKey(string privateKeyFileName, string password)
        {
            KeyPairInformation imported = null;
           
            using (Stream _in = File.OpenRead(privateKeyFileName))
            {
                imported = ImportPrivateKey(_in, password);
            }        
        
            return imported;
        }

        /// <summary>
        /// Reads the public key from the specified stream and adds it to the key store
        /// </summary>
        /// <param name="publicKeyStream">Stream containing the public key you wish to import</param>
        /// <returns>KeyPairInformation instance which represents the key you imported. 
        /// Returns <b><i>null</i></b> if there is no appropriate key.
        /// </returns>        
        public KeyPairInformation ImportPublicKey(Stream publicKeyStream)
        {
            // Only the first public ring in the source is imported; any further rings are ignored.
            // An existing ring with the same id is replaced, not merged.
            IList lst = loadKeyStream(publicKeyStream, null);         

            KeyPairInformation importedKey = null;
                    
            bool hasPublicKey = false;

            for (int i = 0; i < lst.Count; i++)
            {
                object obj = lst[i];

                if (obj is PgpPublicKeyRing)
                {
                    hasPublicKey = true;

                    PgpPublicKeyRing pub = (PgpPublicKeyRing)obj;

                    // We are going to UPDATE existing public key
                    try 
                    {
                        if (pubCollection.Contains(pub.GetPublicKey().KeyId))
                        {
                            pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pub);
                        }
                    } catch(PgpException) {}

                    pubCollection = PgpPublicKeyRingBundle.AddPublicKeyRing(pubCollection, pub);                    
                    importedKey = On_AddPublicKey(pub);
                    
                    break;
                }
            }
                    
            if (!hasPublicKey)
            {
                // Thrown when the source held no public ring. This happens before any save.
                throw new WrongPublicKeyException("No public key was found in the supplied source.");
            }

            if (autoSave)
            {
                Save();
            }

            return importedKey; 
        }

        /// <summary>
        /// Reads the Secret key from the specified stream and adds it to the key store
        /// The password to read it will be left blank.
        /// </summary>
        ///         
        /// <param name="privateKeyStream">The stream containing the Secret key to be imported</param>
        /// <returns>KeyPairInformation instance which represents the key you imported. 
        /// Returns <b><i>null</i></b> if there is no appropriate key.
        /// </returns>        
        public KeyPairInformation ImportPrivateKey(Stream privateKeyStream)
        {
            return ImportPrivateKey(privateKeyStream, null);
        }

        /// <summary>
        /// Reads the private key from the specified stream and adds it to the key store
        /// </summary>
        /// <param name="privateKeyStream">Stream containing the private key you wish to import</param>
        /// <param name="password">The password to use in order to secure and sign the key</param>
        /// <returns>KeyPairInformation instance which represents the key you imported. 
        /// Returns <b><i>null</i></b> if there is no appropriate key.
        /// </returns>        
        public KeyPairInformation ImportPrivateKey(Stream privateKeyStream, string password)
        {
            IList lst = loadKeyStream(privateKeyStream, password);  

            KeyPairInformation importedKey = null;
            bool hasPrivateKey = false;

            for (int i = 0; i < lst.Count; i++)
            {
                object obj = lst[i];

                if (obj is PgpSecretKeyRing)
                {
                    hasPrivateKey = true;

                    PgpSecretKeyRing secRing = (PgpSecretKeyRing)obj;
                   
                    // A null password imports without checking. A wrong password throws before the
                    // secret collection changes.
                    if ((password == null) || (IsKeyPasswordConfirmed(secRing, password.ToCharArray())))
                    {
                        #region NORMAL Secret key
                        try
                        {
                            if (secCollection.Contains(secRing.GetPublicKey().KeyId))
                            {
                                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secRing);
                            }
                        }
                        catch (PgpException) { }

                        secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secRing);

                        // 1048576 bytes (1 MiB) is only the initial buffer capacity. It does not
                        // limit the ring size.
                        MemoryStream ms = new MemoryStream(1048576);

                        foreach (PgpSecretKey k in secRing.GetSecretKeys())
                        {
                            PgpPublicKey pk = k.PublicKey;
                            if (pk != null)
                            {
                                byte[] pbk = pk.GetEncoded();
                                ms.Write(pbk, 0, pbk.Length);
                            }
                        }

                        // The public ring is rebuilt from the secret keys' public parts. It is
                        // stored only when no public ring with this id exists, so an existing
                        // public ring is never overwritten.
                        PgpPublicKeyRing pubRing = new PgpPublicKeyRing(ms.ToArray());

                        // We have to extract also public key from here if it does not exists already.
                        try
                        {
                            if (!pubCollection.Contains(secRing.GetPublicKey().KeyId))
                            {
                                pubCollection = PgpPublicKeyRingBundle.AddPublicKeyRing(pubCollection, pubRing);
                                On_AddPublicKey(pubRing);
                            }
                        }
                        catch (PgpException) { }

                        long id = secRing.GetPublicKey().KeyId;
                        importedKey = (KeyPairInformation)keys[id];

                        if (importedKey == null)
                        {
                            importedKey = new KeyPairInformation();
                            importedKey.PublicRing = pubRing;
                            keys.Add(id, importedKey);
                        }

                        importedKey.PrivateRing = secRing;
	
						#endregion

                        break;
                    }
                    else
                    {
                        throw new CalvoRia.Pgp.Exceptions.WrongPasswordException("The specified secret key password is incorrect!");
                    }
                }
            }

            if (!hasPrivateKey)
            {
                throw new WrongPrivateKeyException("No private key was found in the supplied source");
            }

            if (autoSave)
            {
                Save();
            }

            return importedKey;
        }

        /// <summary>
        /// Loads a bunch of keys from the specified file and adds them to the key store
        /// </summary>
        /// <param name="keyRingFile">File containting the keys to be imported</param>       
        /// <returns>An array of KeyPairInformation. </returns>        
        public KeyPairInformation[] ImportKeyRing(FileInfo keyRingFile)
        {
            KeyPairInformation[] imports;
            
            using(Stream _in = keyRingFile.OpenRead())
            {
                imports = ImportKeyStream(_in, null);
            }
            
            return imports;
        }

        /// <summary>
        /// Loads a bunch of keys from the specified file and adds them to the key store
        /// </summary>
        /// <param name="keyRingFileName">The full name of the keyring file</param>
        /// <returns>An array of KeyPairInformation </returns>      
        public KeyPairInformation[] ImportKeyRing(string keyRingFileName)
        {
            KeyPairInformation[] imports;
      
            using (Stream _in = File.OpenRead(keyRingFileName))
            {
                imports = ImportKeyStream(_in, null);
            }
        
            return imports;
        }

        /// <summary>
        /// Loads a bunch of keys from the specified stream and adds them to the key store
        /// </summary>
        /// <param name="keyRingStream">The steam contaning the keys</param>
        /// <returns>An array of KeyPairInformations</returns>   
        public KeyPairInformation[] ImportKeyRing(Stream keyRingStream)
        {
            KeyPairInformation[] imports = ImportKeyStream(keyRingStream, null);
            
            return imports;
        }
        /// <summary>
        /// Loads a bunch of keys from the specified  KeyStore and adds them to this 
        /// key store. This will not change the password protection for the keys in the
        /// source key store
        /// </summary>
        /// <param name="keyStore">The key store to import keys from</param>
        /// <returns>An array of KeyPairInformation containting pairs</returns>
        public KeyPairInformation[] ImportKeyStore(KeyStore keyStore)
        {
            // Both collections of the source are read from encoded copies, so the source store is
            // not modified.
            Stream pubIn  = new MemoryStream(keyStore.pubCollection.GetEncoded());
            Stream privIn = new MemoryStream(keyStore.secCollection.GetEncoded());

			KeyPairInformation[] pubs  = ImportKeyRing(pubIn);
			KeyPairInformation[] privs = ImportKeyRing(privIn);

			IList p = BaseLib.CreateArrayList(pubs.Length + privs.Length);
			// Public and secret results are paired by key id. Secret entries with no public match
			// are appended after the public ones.
			bool[] imported = new bool[privs.Length];
			foreach (KeyPairInformation kp in pubs)
			{
				for (int i = 0; i < privs.Length; i++)
				{
					KeyPairInformation kp2 = privs[i];
					if (kp.KeyId==kp2.KeyId)
					{
						imported[i] = true;
						kp.PrivateRing = kp2.PrivateRing;
						break;
					}
				}
				p.Add(kp);
			}
			for (int i = 0; i < imported.Length; i++)
			{
				if (!imported[i])
				{
					p.Add(privs[i]);
				}
			}
			
			return BaseLib.ToArray<KeyPairInformation>(p);        
        }
        /// <summary>
        /// Exports the public key Armored (Base64 encoded string )
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public string ExportPublicKeyAsString(String userId)
        {
            using (MemoryStream mem = new MemoryStream())
            {
                Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing key = FindPublicKeyRing(userId);
                using (Stream _out = new ArmoredOutputStream(mem))
                {
                    key.Encode(_out);
                }

                return BaseLib.AsciiGetString(mem);
            }
        }


        /// <summary>
        ///  Exports the public key Armored (Base64 encoded string )
        /// </summary>
        /// <param name="keyId"></param>
        /// <returns></returns>
        public string ExportPublicKeyAsString(long keyId)
        {
            using (MemoryStream mem = new MemoryStream())
            {
                Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing key = FindPublicKeyRing(keyId);
                using (Stream _out = new ArmoredOutputStream(mem))
                {
                    key.Encode(_out);
                }

                return BaseLib.AsciiGetString(mem);
            }
        }

        /// <summary>
        ///  Exports the public key 
        /// </summary>
        /// <param name="outStream">The stream to store the key</param>
        /// <param name="userId">The public key(s) of this user will be exported </param>
        /// <param name="asciiArmored">true if we want ascii armored (Base64 encoded) output</param>
        public virtual void ExportPublicKey(Stream outStream, String userId, bool asciiArmored)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing key = FindPublicKeyRing(userId);
            ExportPublicKeyRing(key, outStream, asciiArmored);
        }

        /// <summary>
        /// Exports the public key 
        /// </summary>
        /// <param name="fileName">The file to store the key</param>
        /// <param name="userId">The public key(s) of this user will be exported </param>
        /// <param name="asciiArmored">true if we want ascii armored (Base64 encoded) output</param>
        public virtual void ExportPublicKey(String fileName, String userId, bool asciiArmored)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing key = FindPublicKeyRing(userId);
            ExportPublicKeyRing(key, fileName, asciiArmored);
        }

        /// <summary>
        /// Exports the public key 
        /// </summary>
        /// <param name="fileName">The file to store the key</param>
        /// <param name="keyId">The key id of the public key to be exported</param>
        /// <param name="asciiArmored">true if we want ascii armored (Base64 encoded) output</param>
        public virtual void ExportPublicKey(String fileName, long keyId, bool asciiArmored)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing key = FindPublicKeyRing(keyId);
            ExportPublicKeyRing(key, fileName, asciiArmored);
        }

        /// <summary>
        /// Exports the public key 
        /// </summary>
        /// <param name="userId">The public key(s) of this user will be exported </param>
        /// <returns>The given public key as a Stream</returns>
        public Stream ExportPublicKeyStream(string userId)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing key = FindPublicKeyRing(userId);
            return new MemoryStream(key.GetEncoded());
        }

        /// <summary>
        /// Exports the public key 
        /// </summary>
        /// <param name="keyId">The public key(s) of this user will be exported </param>
        /// <returns>The given public key as a Stream</returns>
        public Stream ExportPublicKeyStream(long keyId)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing key = FindPublicKeyRing(keyId);
            return new MemoryStream(key.GetEncoded());
        }

        /// <summary>
        /// Armored output closes only the armor wrapper. The caller's stream stays open.
        /// </summary>
        internal static void ExportPrivateKeyRing(PgpSecretKeyRing secRing, Stream @out, bool asciiArmored)
        {
            if (asciiArmored)
            {
                using (Stream _out=new ArmoredOutputStream(@out))
                {
                    secRing.Encode(_out);
                }            
            }
            else
            {
                secRing.Encode(@out);
            }
        }

        internal static void ExportPublicKeyRing(PgpPublicKeyRing pubRing, Stream @out, bool asciiArmored) 
        {
          if(asciiArmored)
          {
            using(Stream _out = new ArmoredOutputStream(@out))
            {
                pubRing.Encode(_out);
            } 
          }
          else
          {
            pubRing.Encode(@out);
          }
        }

        internal static void ExportPublicKeyRing(PgpPublicKeyRing pubRing, string fileName, bool asciiArmored)
        {
            using (Stream _out = File.Create(fileName))
            {
                ExportPublicKeyRing(pubRing, _out, asciiArmored);
            }
        }

        internal static void ExportPrivateKeyRing(PgpSecretKeyRing secRing, string fileName, bool asciiArmored)
        {
            using (Stream _out = File.Create(fileName))
            {
                ExportPrivateKeyRing(secRing, _out, asciiArmored);
            }
        }
        /// <summary>
        /// Exports a key ring to a file, armored (Base64) encoded
        /// </summary>
        /// <param name="fileName">The file to which the key rings will be exported</param>
        /// <param name="userId">The rings(private & public keys) for this user will be exported</param>
        public virtual void ExportKeyRing(String fileName, String userId)
        {
            ExportKeyRing(fileName, userId, true);
        }

        /// <summary>
        ///  Exports a key ring to a file.
        /// </summary>
        /// <param name="fileName">The file to which the key rings will be exported</param>
        /// <param name="userId">The rings(private & public keys) for this user will be exported</param>        
        /// /// <param name="asciiArmored">true if we want ascii armored (Base64 encoded) output</param>
        public virtual void ExportKeyRing(String fileName, String userId, bool asciiArmored)
        {
            using (Stream _out = File.Create(fileName))
            {
            
                try
                {
                    Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secRing = FindSecretKeyRing(userId);

                    // The secret ring is written first and the public ring after it. A missing
                    // secret key is skipped, but a missing public ring throws.
                    if (asciiArmored)
                    {
                        using (Stream _out1 = new ArmoredOutputStream(_out))
                        {
                            secRing.Encode(_out1);
                        } 
                    }
                    else
                    {
                        secRing.Encode(_out);
                    }
                }
                catch (WrongPrivateKeyException)
                {
                }

            
                Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pubRing = FindPublicKeyRing(userId);
                
                if (asciiArmored)
                {
                    using (Stream _out1 = new ArmoredOutputStream(_out))
                    {
                        pubRing.Encode(_out1);
                    } 
                }
                else
                {
                    pubRing.Encode(_out);
                }        
            }
        }


        /// <summary>
        ///  Exports a key ring to a file.
        /// </summary>
        /// <param name="fileName">The file to which the key rings will be exported</param>
        /// <param name="keyId">The rings(private & public keys) for Key id will be exported</param>        
        /// /// <param name="asciiArmored">true if we want ascii armored (Base64 encoded) output</param>
        public virtual void ExportKeyRing(String fileName, long keyId, bool asciiArmored)
        {
            // FileShare.ReadWrite lets other readers open the file while it is being written.
            using (Stream _out = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                ExportKeyRing(_out, keyId, asciiArmored);
            }
        }

        /// <summary>
        ///  Exports a key ring to a file.
        /// </summary>
        /// <param name="fileName">The file to which the key rings will be exported</param>
        /// <param name="keyId">The rings(private & public keys) for Key id will be exported</param>        
        public virtual void ExportKeyRing(String fileName, long keyId)
        {
            using (Stream _out = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
               bool asciiArmored = true;
               ExportKeyRing(_out, keyId, asciiArmored);
            }
        }

        /// <summary>
        /// Exports the private key 
        /// </summary>
        /// <param name="fileName">The file to store the key</param>
        /// <param name="userId">The private key(s) of this user will be exported </param>
        /// <param name="asciiArmored">true if we want ascii armored (Base64 encoded) output</param>
        public virtual void ExportPrivateKey(String fileName, String userId, bool asciiArmored)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secRing = FindSecretKeyRing(userId);

            ExportPrivateKeyRing(secRing, fileName, asciiArmored);
        }

        /// <summary>
        /// Exports the private key 
        /// </summary>
        /// <param name="fileName">The file to store the key</param>
        /// <param name="keyId">The key id of the private key to be exported</param>
        /// <param name="asciiArmored">true if we want ascii armored (Base64 encoded) output</param>
        public virtual void ExportPrivateKey(String fileName, long keyId, bool asciiArmored)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secRing = FindSecretKeyRing(keyId);

            ExportPrivateKeyRing(secRing, fileName, asciiArmored);
        }

        /// <summary>
        /// Export the secret key 
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="asciiArmored"></param>
        /// <param name="outStream"></param>
        public void ExportPrivateKey(Stream outStream, String userId, bool asciiArmored)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secRing = FindSecretKeyRing(userId);
            ExportPrivateKeyRing(secRing, outStream, asciiArmored);
        }


        /// <summary>
        ///  Exports a key ring to a stream.
        /// </summary>
        /// <param name="outStream">The stream to which the key rings will be exported</param>
        /// <param name="keyId">The rings(private & public keys) for Key id will be exported</param>        
        /// /// <param name="asciiArmored">true if we want ascii armored (Base64 encoded) output</param>
        public virtual void ExportKeyRing(Stream outStream, long keyId, bool asciiArmored)
        {
            try
            {
                Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secRing = FindSecretKeyRing(keyId);

                if (asciiArmored)
                {
                    using (Stream @out = new ArmoredOutputStream(outStream))
                    {
                        secRing.Encode(@out);
                    } 
                }
                else
                {
                    secRing.Encode(outStream);
                }
            }
            catch (WrongPrivateKeyException)
            {
            }


            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);

            if (asciiArmored)
            {
                // In armored mode each ring gets its own armor block, so the output can hold two
                // consecutive blocks.
                using (Stream @out = new ArmoredOutputStream(outStream))
                {
                    pubRing.Encode(@out);
                } 
            }
            else
            {
                pubRing.Encode(outStream);
            }                
        }

         /// <summary>
         /// Exports a key ring to a stream
         /// </summary>
         /// <param name="outStream"></param>
         /// <param name="userId"></param>
         /// <param name="asciiArmored"></param>
        public virtual void ExportKeyRing(Stream outStream, String userId, bool asciiArmored)
        {
                try
                {
                    Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secRing = FindSecretKeyRing(userId);

                    if (asciiArmored)
                    {
                        using (Stream @out = new ArmoredOutputStream(outStream))
                        {
                            secRing.Encode(@out);
                        } 
                    }
                    else
                    {
                        secRing.Encode(outStream);
                    }
                }
                catch (WrongPrivateKeyException)
                {
                }

            
                Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pubRing = FindPublicKeyRing(userId);
                
                if (asciiArmored)
                {
                    using (Stream @out = new ArmoredOutputStream(outStream))
                    {
                        pubRing.Encode(@out);
                    } 
                }
                else
                {
                    pubRing.Encode(outStream);
                }        
        }
              
        /// <summary>
        /// Gets the secret key in Armored (base64 encoded) format
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public String ExportPrivateKeyAsString(String userId)
        {
            using (MemoryStream mem = new MemoryStream())
            {
                PgpSecretKeyRing secRing = FindSecretKeyRing(userId);
                using (Stream _out = new ArmoredOutputStream(mem))
                {
                    secRing.Encode(_out);
                }    

                return BaseLib.AsciiGetString(mem);
            }
        }

        /// <summary>
        /// Gets the secret key in Armored (base64 encoded) format
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public String ExportPrivateKeyAsString(long keyId)
        {
            using (MemoryStream mem = new MemoryStream())
            {
                PgpSecretKeyRing secRing = FindSecretKeyRing(keyId);
                using (Stream _out = new ArmoredOutputStream(mem))
                {
                    secRing.Encode(_out);
                }  

                return BaseLib.AsciiGetString(mem);
            }
        }

        /// <summary>
        /// Gets the secret key as a byte array
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public byte[] ExportPrivateKeyBytes(String userId)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secRing = FindSecretKeyRing(userId);
            return secRing.GetEncoded();
        }

        /// <summary>
        /// Gets the secret key as a byte array
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public byte[] ExportPrivateKeyBytes(long keyId)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secRing = FindSecretKeyRing(keyId);
            return secRing.GetEncoded();
        }

        /// <summary>
        /// Private key stream
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public Stream ExportPrivateKeyStream(string userId)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secRing = FindSecretKeyRing(userId);
            return new MemoryStream(secRing.GetEncoded());
        }

        /// <summary>
        /// Private key stream
        /// </summary>
        /// <param name="keyId"></param>
        /// <returns></returns>
        public Stream ExportPrivateKeyStream(long keyId)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secRing = FindSecretKeyRing(keyId);
            return new MemoryStream(secRing.GetEncoded());
        }
        #endregion
        #region Getters

        /// <summary>
        /// Checks if there is a key with the specified user id
        /// </summary>
        ///  <param name="userId">Key owner's user id</param>  
        /// <returns>True if there is such key, false otherwise</returns>
        public bool ContainsKey(String userId)
        {
            ICollection pub = GetPublicKeyRingCollection(userId);

            if (pub.Count > 0)
            {
                return true;
            }

            ICollection sec = GetSecretKeyRingCollection(userId);

            if (sec.Count > 0)
            {
                return true;
            }

            if (regexHex.IsMatch(userId))
            {
                String keyIdHex = normalizeHexId(userId);

                return keyHexIds.Contains(keyIdHex);
            }

            return false;
        }

        /// <summary>
        /// Gets the KeyPairInformation for a key with a specified user id.
        /// </summary>
        /// <param name="userId">The userId of the key owner for the key that we want to get</param>
        /// <returns>The KeyPairInformation object or null if there is no such key</returns>
        public KeyPairInformation GetKey(String userId)
        {
            // An unknown user id gives -1, which matches no entry. The argument is then tried as a
            // hex key id.
            KeyPairInformation i = (KeyPairInformation)keys[GetKeyIdForUserId(userId)];

            if (i == null)
            {
                i = (KeyPairInformation)keys[GetKeyIdForKeyIdHex(userId)];
            }

            return i;
        }

        /// <summary>
        /// Gets the KeyPairInformation for a key with a specified Key Id.
        /// </summary>
        /// <param name="keyId">The key Id</param>
        /// <returns>KeyPairInformation instance which represents the key you imported. 
        /// Returns <b><i>null</i></b> if there is no appropriate key.
        /// </returns>
        public KeyPairInformation GetKey(long keyId)
        {
            return (KeyPairInformation)keys[keyId];
        }

        /// <summary>
        /// Checks whether there is a public key with the specified user id
        /// </summary>
        /// <param name="userId">The user Id of the key owner</param>
        /// <returns>True if there is a public key with the specified user id</returns>
        public bool ContainsPublicKey(String userId)
        {
            ICollection bundle = GetPublicKeyRingCollection(userId);
            IEnumerator ringIt = bundle.GetEnumerator();

            if (ringIt.MoveNext())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks whether there is a secret key with the specified user id
        /// </summary>
        /// <param name="userId">The user Id of the key owner</param>
        /// <returns>True if there is a secret key with the specified user id</returns>
        public bool ContainsPrivateKey(String userId)
        {
            ICollection sec = GetSecretKeyRingCollection(userId);

            if (sec.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if there is a key with the specified key Id
        /// </summary>
        /// <param name="keyId">The key Id of the key to be checked</param>  
        /// <returns>True if there is a key with such key id, false otherwise</returns>
        public bool ContainsKey(long keyId)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pub = GetPublicKeyRing(keyId);

            if (pub != null)
            {
                return true;
            }

            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing sec = null;

            try
            {
                sec = GetSecretKeyRing(keyId);
            }
            catch (WrongPrivateKeyException)
            {
                return false;
            }

            if (sec != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks whether there is a public key with the specified key Id
        /// </summary>
        /// <param name="keyId">The key id of the public key</param>
        /// <returns>True if there is a public key with the specified key id</returns>
        public bool ContainsPublicKey(long keyId)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pub = pubCollection.GetPublicKeyRing(keyId);

            if (pub != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks whether there is a private key with the specified key Id
        /// </summary>
        /// <param name="keyId">The key id of the private key</param>
        /// <returns>True if there is a private key with the specified key id</returns>
        public bool ContainsPrivateKey(long keyId)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing sec = null;

            try
            {
                sec = GetSecretKeyRing(keyId);
            }
            catch (WrongPrivateKeyException)
            {
                return false;
            }

            if (sec != null)
            {
                return true;
            }

            return false;
        }
        #endregion

        #region Update and Save
        /// <summary>
        /// Update the underlying key ring collection from a given input stream, 
        /// sets the password for secret key pair, mark the key store as file based 
        /// key store
        /// </summary>
        /// <param name="keystoreStream">An input stream for internal key storage</param>
        /// <param name="password">A passpharse to decrypt key blocks</param>
        public virtual void LoadFromStream(Stream keystoreStream, String password)
        {
            // The stream is read once to detect its format and then rewound to the saved position
            // for the real load, so it must support seeking.
            if (!keystoreStream.CanSeek)
            {
                throw new ArgumentException("inputStream must be seek-able", "inputStream");
            }

            long position = keystoreStream.Position;
            // GetDecoderStream reads ahead to tell armored from binary input. The position is
            // reset before every branch below so that the real reader starts at the first byte.
            Stream inStreamInternal = PgpUtilities.GetDecoderStream(keystoreStream);

            if (inStreamInternal is ArmoredInputStream)
            {
                // An armored stream holding no further data is ignored, so the store stays
                // unchanged.
                if (!((ArmoredInputStream)inStreamInternal).IsEndOfStream())
                {   
                    keystoreStream.Position = position;                 
                    ImportKeyStream(keystoreStream, password);
                }
            }
            else
            {
               PgpObjectFactory2 factory = new PgpObjectFactory2(keystoreStream);
               // The first packet decides the format. Bare key rings are imported and merged into
               // the current store. Literal or encrypted packets are treated as a saved store and
               // replace both collections.
               object pgpObj = factory.NextPgpObject();               
               if (pgpObj is PgpPublicKeyRing)
               {
                    keystoreStream.Position = position;                   
                    ImportKeyStream(keystoreStream, password);
                    
               }
               else if (pgpObj is PgpSecretKeyRing)
               {
                    keystoreStream.Position = position;                                     
                    ImportKeyStream(keystoreStream, password);
               }
               else if (pgpObj is PgpLiteralData)
               {
                    keystoreStream.Position = position;   
                   LoadFromStreamInternal(keystoreStream, password); 
               }
               else if (pgpObj is PgpEncryptedDataList)
               {
                    keystoreStream.Position = position;   
                   LoadFromStreamInternal(keystoreStream, password);
               }
               else 
               {
                   throw new NonPGPDataException("The provided key storage does not contain valid key data.");
               }

               // The lookup maps are rebuilt from the collections after a binary load, so that
               // user id and hex id searches reflect the loaded rings.
               On_LoadKeys();        
            }       
        }

        /// <summary>
        /// Reads the store layout written by Store or SaveToStream: a public-collection literal
        /// packet followed by a secret-collection literal packet. These are either bare or inside
        /// one password-encrypted packet.
        /// </summary>
        private void LoadFromStreamInternal(Stream keystoreStream, String password)
        {
            Stream ins = PgpUtilities.GetDecoderStream(keystoreStream);
            PgpObjectFactory fact = new PgpObjectFactory(ins);

            Object pgpObj = fact.NextPgpObject();
            if (pgpObj is PgpLiteralData)
            {
                PgpLiteralData data = (PgpLiteralData)pgpObj;

                // A missing second literal packet leaves the secret collection as it was and
                // returns early.
                if (data == null)
                {
                    return;
                }

                byte[] encoding = ReadCollection(data);

                LoadPublicKeysData(encoding);

                data = (PgpLiteralData)fact.NextPgpObject();

                if (data == null)
                {
                    return;
                }

                encoding = ReadCollection(data);

                LoadSecretKeysData(encoding);
            }
            else if (pgpObj is PgpEncryptedDataList)
            {
                PgpEncryptedDataList encryptedData = (PgpEncryptedDataList)pgpObj;
                // Only the first entry of the encrypted list is tried. The store is always written
                // with a single passphrase method.
                PgpPbeEncryptedData data = (PgpPbeEncryptedData)encryptedData[0];
                Stream decryptedStream;
                try
                {
                    // A wrong passphrase surfaces from the library as a data validation error and
                    // is rethrown as WrongPasswordException.
                    decryptedStream = data.GetDataStream(password.ToCharArray());
                }
                catch (PgpDataValidationException ex)
                {
                    throw new WrongPasswordException("Password is incorrect.", ex.GetBaseException());
                }

                fact = new PgpObjectFactory(decryptedStream);

                PgpLiteralData pub = (PgpLiteralData)fact.NextPgpObject();
                byte[] encoding = ReadCollection(pub);
                DateTime pubDate = pub.ModificationTime;

                pub = (PgpLiteralData)fact.NextPgpObject();
                byte[] privEncoding = ReadCollection(pub);
                DateTime secDate = pub.ModificationTime;

                // The integrity check can run only after both literal packets have been read to
                // the end. The collections are replaced only after it passes, so a tampered or
                // unprotected file leaves the store unchanged.
                if (!data.IsIntegrityProtected())
                {
                    throw new PgpDataValidationException("no integrity protection found.");
                }

                if (!data.Verify())
                {
                    throw new PgpDataValidationException("store failed integrity check.");
                }
            
                LoadPublicKeysData(encoding);
                LoadSecretKeysData(privEncoding);  

                // Modification times are carried over from the file so that the next Save writes
                // them back unchanged.
                pubModifiedDate = pubDate;
                secModifiedDate = secDate;
            }
        }

        /// <summary>
        ///  Load the underlying key ring collection from a given input stream 
        ///  containning Armored Ascii encoded PGP secret and private keys
        /// </summary>
        /// <param name="keystoreStream">An input stream for internal key storage</param>
        public void LoadFromStream(Stream keystoreStream)
        {
            LoadFromStream(keystoreStream, string.Empty);
        }

        /// <summary>
        ///  Refreshes the key store associated with this key store
        ///  manager
        /// </summary>
        public void SaveToStream(Stream keystoreStream)
        {
            // Unlike Save, this writes the two collections as plain literal packets with no
            // encryption, stamped with the current UTC time.
            WriteCollection(keystoreStream, "pubring.pkr", DateTime.UtcNow, GetPublicKeysData());
            WriteCollection(keystoreStream, "secring.skr", DateTime.UtcNow, GetSecretKeysData());
        }

        /// <summary>
        /// Refreshes the key store associated with this key store manager
        /// </summary>
        public virtual void Save()
        {
            // OnSave fires on every Save call, including for in-memory stores and before any file
            // is touched.
            if (OnSave != null)
                OnSave(this, new System.EventArgs());


            if (inMemory) return;

            FileInfo pubFile = new FileInfo(keystoreFileName);
            // The backup is the current file copied to "<name>.bak". Any earlier backup is
            // overwritten, and the copy is made before the new contents are written.
            FileInfo secFile = new FileInfo(pubFile.FullName + ".bak");

            try 
            {
                // With BackupOnSave off, or when no file exists yet, the file is overwritten
                // directly.
                if (pubFile.Exists && backupOnSave)
                {
                    Copy(pubFile, secFile);
                }
            } 
            catch (Exception ex)
            {
                throw new PgpException("exception preserving current store", ex);
            }

            try
            {
                // File.Create truncates the store before Store writes. If Store fails part way,
                // the only complete copy left is the .bak file, when one was made.
                using (Stream @out = File.Create(keystoreFileName))
                {
                    Store(@out, keystorePassword);
                }
            }
            catch (Exception ex)
            {
                throw new PgpException("exception saving key store", ex);
            }
        }
        #endregion


        /// <summary>
        /// Sign a public key with a given user id, using a different public key with a self signed user id. 
        /// Every public key must contain at least one user id, self signed with a valid certificate.
        /// Use this method to <b>approve or certify</b> a public key. 
        /// </summary>
        /// <param name="keyUserId">The UserId of the key to be signed.</param>
        /// <param name="signingKeyUserId">The UserId of the signing key.</param>
        /// <param name="signingKeyPassword">The passphrase of the signing key. This is required to access the secret key.</param>        
        public void SignPublicKey(String keyUserId, String signingKeyUserId, string signingKeyPassword)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pubRing = FindPublicKeyRing(keyUserId);
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey key = pubRing.GetPublicKey();
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey publicKeySigner = null;

            publicKeySigner = FindSecretKeyRing(signingKeyUserId).GetSecretKey();

            // Add a certification for the id.         
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureGenerator sGen = null;

            try
            {
                sGen = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureGenerator(publicKeySigner.PublicKey.Algorithm, HashAlgorithmTag.Sha1);
                sGen.InitSign(PgpSignature.DefaultCertification, BaseLib.ExtractPrivateKey(publicKeySigner, signingKeyPassword));

                PgpSignature certification = sGen.GenerateCertification(keyUserId, key);
                key = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey.AddCertification(key, keyUserId, certification);
            }
            catch (PgpException ex)
            {
                if (ex is PGPException)
                {
                    throw ex;
                }
                throw new PGPException("exception creating signature: " + ex, ex);
            }

            // RemovePublicKey/InsertPublicKey replace the key in place by key id, so the ring
            // keeps its subkeys.
            pubRing = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing.RemovePublicKey(pubRing, key);
            pubRing = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing.InsertPublicKey(pubRing, key);
            ReplacePublicKeyRing(pubRing);
        }

        #region Change Password

        /// <summary>
        /// Replaces the current password with a new one.
        /// </summary>
        /// <param name="userId">The user Id of the key owner</param>
        /// <param name="oldPassword">The current password</param>
        /// <param name="newPassword">The new password to change to</param>
        /// <returns>True if the password was changed</returns>
        public bool ChangePrivateKeyPassword(String userId, String oldPassword, String newPassword)
        {
            bool changed = false;
            foreach (PgpSecretKeyRing secRing in GetSecretKeyRingCollection(userId))
            {
                SymmetricKeyAlgorithmTag symmetricKeyAlgorithmTag = secRing.GetSecretKey().KeyEncryptionAlgorithm;

                PgpSecretKeyRing _tmp = null;
                try
                {
                    // The secret ring keeps its current key-encryption algorithm, and only the
                    // passphrase changes.
                    _tmp = Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing.CopyWithNewPassword(
                                secRing, oldPassword.ToCharArray(), newPassword.ToCharArray(),
                                    symmetricKeyAlgorithmTag, new SecureRandom());
                }
                catch (PgpException ex)
                {
                    // The library reports a wrong old passphrase only through its message text. A
                    // change in that text would turn wrong-password errors into plain
                    // PgpExceptions.
                    if (ex.Message.ToLower().StartsWith("checksum mismatch at 0 of 2"))
                    {
                        throw new WrongPasswordException("Secret key password incorrect.", ex);
                    }
                    else
                    {
                        throw ex;
                    }
                }

                // DeletePrivateKey also saves when AutoSave is on, so a save happens before the
                // re-encrypted ring is added below. The public ring stays.
                DeletePrivateKey(secRing.GetSecretKey().KeyId);

                secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, _tmp);
                On_LoadKeys();
                changed = true;
            }

            if (autoSave)
            {
                Save();
            }

            return changed;
        }
        

        /// <summary>
        /// Check if the given key store is in fact password protected.
        /// </summary>
        /// <param name="keyStoreStream">a PGP compliant key store <see cref="Stream"/></param>
        /// <param name="password">the stored symmetric encryption password</param>
        /// <returns><b>true</b> if the key store is password protected</returns>
        public static bool CheckPassword(Stream keyStoreStream, string password)
        {
            PgpObjectFactory factory;
            PgpEncryptedDataList encryptedData;
            PgpPbeEncryptedData data;
            
            using (Stream ins = PgpUtilities.GetDecoderStream(keyStoreStream))
            {
                try
                {
                    factory = new PgpObjectFactory(ins);
                    encryptedData = (PgpEncryptedDataList)factory.NextPgpObject();

                    data = (PgpPbeEncryptedData)encryptedData[0];
                    data.GetDataStream(password.ToCharArray());
                }
                catch (PgpException)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Check if the given key store is in fact password protected.
        /// </summary>
        /// <param name="keyStoreFileName">a PGP compliant key store</param>
        /// <param name="password">the stored symmetric encryption password</param>
        /// <returns><b>true</b> if the key store is password protected</returns>
        public static bool CheckPassword(string keyStoreFileName, string password)
        {
            using (Stream fileIn = File.OpenRead(keyStoreFileName))
            {
                return CheckPassword(fileIn, password);
            }
        }        

        /// <summary>
        /// Replaces the current private key password with a new one.
        /// </summary>
        /// <param name="userId">The user Id of the key owner</param>
        /// <param name="oldPassword">The current password</param>
        /// <param name="newPassword">The new password to change to</param>        
        public void ChangePrivateKeyPassword(long keyId, string oldPassword, string newPassword)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secRing = GetSecretKeyRing(keyId);
            SymmetricKeyAlgorithmTag symmetricKeyAlgorithmTag = secRing.GetSecretKey().KeyEncryptionAlgorithm;

            try
            {
                secRing = Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing.CopyWithNewPassword(
                            secRing, oldPassword.ToCharArray(), newPassword.ToCharArray(),
                                symmetricKeyAlgorithmTag, new SecureRandom());
            }
            catch (PgpException ex)
            {
                if (ex.Message.ToLower().StartsWith("checksum mismatch at 0 of 2"))
                {
                    throw new WrongPasswordException("Secret key password incorrect.", ex);
                }
                else
                {
                    throw ex;
                }
            }

            DeletePrivateKey(secRing.GetSecretKey().KeyId);

            secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secRing);
            On_LoadKeys();

            if (autoSave)
            {
                Save();
            }
        }

        #endregion
        #region Delete methods
        /// <summary>
        /// Deletes the key with a given user id
        /// </summary>
        /// <param name="userId">The user Id of the required key</param>
        /// <returns>True if the delete was successfull ( there is a key with the specified userId )</returns>
        public bool DeleteKeyPair(String userId)
        {
            // Only the first matching public ring is removed. Its secret ring goes with it; when
            // no public ring matches, only the first matching secret ring is removed.
            IEnumerator ringIt = GetPublicKeyRingCollection(userId).GetEnumerator();

            ICollection sec = GetSecretKeyRingCollection(userId);
            long kId = -1;
            bool deleted = false;

            while (ringIt.MoveNext())
            {
                Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing ring = (Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing)ringIt.Current;
                    
                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, ring);
                On_RemovePublicRing(ring);
                // The return value reports only public-ring removal. A call that removes just a
                // secret ring returns false.
                keys.Remove(ring.GetPublicKey().KeyId);
                kId = ring.GetPublicKey().KeyId;
                deleted = true;
                break;
            }

            if(deleted)
            {
                 Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing ring = GetSecretKeyRing(kId);
                 if (ring != null)
                 {
                    secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, ring);
                    On_RemoveSecretRing(ring);
                 }
            }
            else
            {
                IEnumerator r = sec.GetEnumerator();
                while (r.MoveNext())
                {
                    Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing ring =
                        (Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing)r.Current;

                    secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, ring);
                    On_RemoveSecretRing(ring);
                    break;
                }
            }

            if (autoSave)
            {
                Save();
            }

            return deleted;
        }

        public void AddUserId(long keyId, String privateKeyPassword, String newUserId)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pgpPublicKeyRingToChange = GetPublicKeyRing(keyId);

            if(pgpPublicKeyRingToChange == null)
            {
                throw new Pgp.Exceptions.WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }

            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey = pgpPublicKeyRingToChange.GetPublicKey();

            Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureGenerator pgpSignatureGenerator = null;

            try
            {
                pgpSignatureGenerator = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureGenerator(publicKey.Algorithm, HashAlgorithmTag.Sha1);
            }
            catch(Exception ex)
            {
               throw new PGPException("creating signature generator: " + ex, ex);
            } 

            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secretKeyRing = GetSecretKeyRing(publicKey.KeyId);

            if(secretKeyRing == null)
            {
                throw new Pgp.Exceptions.WrongPrivateKeyException("No secret key found. You must have the secret key with key Id :" + keyId);
            }

            // Add a certification for the userid.
            try
            {
                // PositiveCertification marks a self-certification made with the key's own secret
                // key, which therefore must be present in this store.
                pgpSignatureGenerator.InitSign(PgpSignature.PositiveCertification, BaseLib.ExtractPrivateKey(secretKeyRing.GetSecretKey(), privateKeyPassword));

                PgpSignature certification = pgpSignatureGenerator.GenerateCertification(newUserId, publicKey);
                Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey changedKey = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey.AddCertification(publicKey, newUserId, certification);

                pgpPublicKeyRingToChange = PgpPublicKeyRing.RemovePublicKey(pgpPublicKeyRingToChange, publicKey);
                pgpPublicKeyRingToChange = PgpPublicKeyRing.InsertPublicKey(pgpPublicKeyRingToChange, changedKey);
            }
            catch (Exception ex)
            { 
                 throw new PGPException("creating signature for userId : " + newUserId, ex);
            }

            ReplacePublicKeyRing(pgpPublicKeyRingToChange);
        }

        public bool DeleteUserId(long keyId, String userId)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pgpPublicKeyRingToChange = GetPublicKeyRing(keyId);

            if(pgpPublicKeyRingToChange == null)
            {
                throw new Pgp.Exceptions.WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }
           
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey = pgpPublicKeyRingToChange.GetPublicKey();
          
            // RemoveCertification returns null when the key has no such user id, so nothing
            // changes and false is returned.
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey changedKey = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey.RemoveCertification(publicKey, userId);

            if (changedKey != null)
            {
                pgpPublicKeyRingToChange = PgpPublicKeyRing.RemovePublicKey(pgpPublicKeyRingToChange, publicKey);
                pgpPublicKeyRingToChange = PgpPublicKeyRing.InsertPublicKey(pgpPublicKeyRingToChange, changedKey);

                ReplacePublicKeyRing(pgpPublicKeyRingToChange);
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Change a user id associated to this key with another one. 
        /// KeyId will stay the same.
        /// </summary>
        /// <param name="keyId">The key id of the key</param>
        public bool ChangeUserId(long keyId, String privateKeyPassword, String oldUserId, String newUserId)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pgpPublicKeyRingToChange = GetPublicKeyRing(keyId);

            if (pgpPublicKeyRingToChange == null)
            {
                throw new Pgp.Exceptions.WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }

            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey = pgpPublicKeyRingToChange.GetPublicKey();

            // The old user id is removed first and the new one is certified into that same changed
            // key. Both edits therefore land in one ring replacement.
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey changedKey = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey.RemoveCertification(publicKey, oldUserId);

            if(changedKey != null)
            {
                Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureGenerator pgpSignatureGenerator = null;

                try
                {
                    pgpSignatureGenerator = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureGenerator(publicKey.Algorithm, HashAlgorithmTag.Sha1);
                }
                catch (Exception ex)
                {
                    throw new PGPException("creating signature generator: " + ex, ex);
                }

                Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secretKeyRing = GetSecretKeyRing(publicKey.KeyId);

                if (secretKeyRing == null)
                {
                    throw new Pgp.Exceptions.WrongPrivateKeyException("No secret key found. You must have the secret key with key Id :" + keyId);
                }

                // Add a certification for the userid.
                try
                {
                    pgpSignatureGenerator.InitSign(PgpSignature.PositiveCertification, BaseLib.ExtractPrivateKey(secretKeyRing.GetSecretKey(), privateKeyPassword));

                    PgpSignature certification = pgpSignatureGenerator.GenerateCertification(newUserId, publicKey);
                    changedKey = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey.AddCertification(changedKey, newUserId, certification);

                    pgpPublicKeyRingToChange = PgpPublicKeyRing.RemovePublicKey(pgpPublicKeyRingToChange, publicKey);
                    pgpPublicKeyRingToChange = PgpPublicKeyRing.InsertPublicKey(pgpPublicKeyRingToChange, changedKey);
                }
                catch (Exception ex)
                {
                    throw new PGPException("creating signature for userId : " + newUserId, ex);
                }

                ReplacePublicKeyRing(pgpPublicKeyRingToChange);

                return true;
            }

            return false;
        }

        /// <summary>
        /// The first listed user id is treated as primary and is replaced. A key with no user ids
        /// gets the new one added instead.
        /// </summary>
        public void ChangePrimaryUserId(long keyId, String privateKeyPassword, String newUserId)
        {
             Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pubRing = GetPublicKeyRing(keyId);

             if (pubRing == null)
             {
                 throw new Pgp.Exceptions.WrongPublicKeyException("No public key exists with key Id :" + keyId);
             }
            
             Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey = pubRing.GetPublicKey();

             IEnumerator currentUserIds = publicKey.GetUserIds().GetEnumerator();              
             String firstUserId = null;
             
             if(currentUserIds.MoveNext())
             {
                firstUserId = (String)currentUserIds.Current;
             }      

             if (firstUserId != null)
             {
                 ChangeUserId(keyId, privateKeyPassword, firstUserId, newUserId);
             }
             else 
             {
                 AddUserId(keyId, privateKeyPassword, newUserId);
             }
        }

        /// <summary>
        /// Deletes the full secret key and all its signatures
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public bool DeletePrivateKey(String userId)
        {
            ICollection seckeys = GetSecretKeyRingCollection(userId);
            bool deleted = false;

            IEnumerator r = seckeys.GetEnumerator();
            while (r.MoveNext())
            {
                Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing ring = (Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing)r.Current;
                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, ring);
                On_RemoveSecretRing(ring);
                deleted = true;
                break;
            }

            if (autoSave)
            {
                Save();
            }

            return deleted;
        }

        /// <summary>
        /// Deletes the public key and all its signatures
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public bool DeletePublicKey(String userId)
        {
            IEnumerator ringIt = GetPublicKeyRingCollection(userId).GetEnumerator();
            bool deleted = false;

            while (ringIt.MoveNext())
            {
                Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing ring = (Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing)ringIt.Current;

                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, ring);
                On_RemovePublicRing(ring);
                keys.Remove(ring.GetPublicKey().KeyId);
                deleted = true;
                break;
            }

            if (autoSave)
            {
                Save();
            }
            return deleted;
        }
 
        /// <summary>
        /// Deletes the full secret key and all its signatures
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public bool DeletePrivateKey(long keyId)
        {
            bool deleted = false;

            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing ring = GetSecretKeyRing(keyId);
             if (ring != null)
             {
                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, ring);
                On_RemoveSecretRing(ring);
                deleted = true;
             }

            if (autoSave)
            {
                Save();
            }
            return deleted;
        }

        /// <summary>
        /// Deletes the public key and all its signatures
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public bool DeletePublicKey(long keyId)
        {

            bool deleted = false;
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pub = pubCollection.GetPublicKeyRing(keyId);

            if (pub != null)
            {
                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pub);
                On_RemovePublicRing(pub);
                keys.Remove(pub.GetPublicKey().KeyId);
                deleted = true;
            }

            if (autoSave)
            {
                Save();
            }
            return deleted;
        }

        /// <summary>
        /// Deletes a given key pair if found.  If there is more than one key
        /// with the given key id, only the first in the resulting list would be
        /// deleted
        /// </summary>
        /// <param name="keyId">The id of the key to delete</param>
        /// <returns><b>true</b> if anything was deleted</returns>
        public bool DeleteKeyPair(long keyId)
        {
            // Removes the public and secret rings found for keyId, either or both. Returns true if
            // either existed.
            bool deleted = false;

            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing ring = GetSecretKeyRing(keyId);
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pub = pubCollection.GetPublicKeyRing(keyId);

            if (pub != null)
            {
                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pub);
                On_RemovePublicRing(pub);
                keys.Remove(pub.GetPublicKey().KeyId);
                deleted = true;
            }

            if (ring != null)
            {
                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, ring);
                deleted = true;
            }

            if (autoSave)
            {
                Save();
            }

            return deleted;
        }
        #endregion
        #region Generate methods
        // ECC generator methods  

        /// <summary>
        /// Generates an instance of KeyPairInformation  
        /// </summary>
        /// <param name="curve"> defines the strength of the algorithm. advisable values are <b>256, 384 and 521</b></param>
        /// <param name="userId">The user id, associated with the generated keys</param>
        /// <param name="password">The password with which the NEW secret keys will be encrypted</param>
        /// <returns>KeyPairInformation instance which represents the generated private key. 
        /// Returns <b><i>null</i></b> if there is no appropriate key.
        /// </returns>        
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, String userId, String password)
        {            
             // Set preferences for keys
             CompressionAlgorithm[] compTypes = { CompressionAlgorithm.ZIP, CompressionAlgorithm.BZIP2, CompressionAlgorithm.ZLIB, CompressionAlgorithm.UNCOMPRESSED };
             HashAlgorithm[] hashTypes        = { HashAlgorithm.SHA256, HashAlgorithm.SHA384, HashAlgorithm.SHA512, HashAlgorithm.SHA224};
             CypherAlgorithm[] cipherTypes    = { CypherAlgorithm.AES_256, CypherAlgorithm.AES_192, CypherAlgorithm.AES_128 };
             
             return GenerateEccKeyPair(curve, userId, password, compTypes, hashTypes, cipherTypes);
        }

        /// <summary>
        /// Generates an instance of KeyPairInformation  
        /// </summary>
        /// <param name="curve"> defines the strength of the algorithm. advisable values are <b>256, 384 and 521</b></param>
        /// <param name="userId">The user id, associated with the generated keys</param>
        /// <param name="password">The password with which the NEW secret keys will be encrypted</param>
        /// <param name="compressionTypes">List of values containing the preferred compression algorithms for the generated keys</param>
        /// <param name="hashingAlgorithmTypes">List of hash algorithm values to set as preferred hashing algorithms for the generated keys</param>
        /// <param name="cipherTypes">List of values containning the preferred symmetric encryption algorithms</param>
        /// <returns>KeyPairInformation instance which represents the generated private key. 
        /// Returns <b><i>null</i></b> if there is no appropriate key.
        /// </returns>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, String userId, String password,
                                              CompressionAlgorithm[] compressionTypes,
                                              HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes)
        {
            // Any curve other than P384 or P521, including null, falls back to 256 bits. The
            // expiring overload below throws instead.
            int keySize = 256;

            if (EcCurve.P384.Equals(curve))
            {
                keySize = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                keySize = 521;
            }   

            return GenerateKeyPair(keySize, userId, EC, password,
                    ToString(compressionTypes), ToString(hashingAlgorithmTypes),
                        ToString(cipherTypes), 0);
        }

         /// <summary>
         /// Generates an instance of KeyPairInformation  
         /// </summary>
         /// <param name="curve"> defines the strength of the algorithm. advisable values are <b>256, 384 and 521</b></param>
         /// <param name="userId">The user id, associated with the generated keys</param>
         /// <param name="password">The password with which the NEW secret keys will be encrypted</param>
         /// <param name="compressionTypes">List of values containing the preferred compression algorithms for the generated keys</param>
         /// <param name="hashingAlgorithmTypes">List of hash algorithm values to set as preferred hashing algorithms for the generated keys</param>
         /// <param name="cipherTypes">List of values containning the preferred symmetric encryption algorithms</param>
         /// <param name="validToDate">The expiration date of the key pair</param>
         /// <returns>KeyPairInformation instance which represents the generated private key. 
         /// Returns <b><i>null</i></b> if there is no appropriate key.
         /// </returns>
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, String userId, String password,
                                              CompressionAlgorithm[] compressionTypes,
                                              HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes,
                                              DateTime validToDate)
        {
            int keySize = 256;

            if (EcCurve.P256.Equals(curve))
            {
                keySize = 256;
            }
            else if (EcCurve.P384.Equals(curve))
            {
                keySize = 384;
            }
            else if (EcCurve.P521.Equals(curve))
            {
                keySize = 521;
            }
            else
            {
                throw new System.ArgumentException("Please specify the Elliptic Curve for this key pair", "curve");
            }

            // Only whole days count: a date 36.9 days ahead gives 36, and one under a day away
            // gives 1. A date not in the future is refused.
            TimeSpan activeTime = validToDate.Subtract(DateTime.Now);           

            return GenerateKeyPair(keySize, userId, EC, password,
                    ToString(compressionTypes), ToString(hashingAlgorithmTypes),
                        ToString(cipherTypes), ValidDays(activeTime, "validToDate"));
        }

        /// <summary>
        /// Generates an instance of KeyPairInformation  
        /// </summary>
        /// <param name="keySize"> The length of the keys in bits default is 1024, advisable values are <b>1024, 2048, 4096</b>. <br/>
        /// Will affect the performance of the encryption/decryption/signing/verification operations. </param>
        /// <param name="userId">The user id, associated with the generated keys</param>
        /// <param name="password">The password with which the NEW secret keys will be encrypted</param>
        /// <returns>KeyPairInformation instance which represents the generated private key. 
        /// Returns <b><i>null</i></b> if there is no appropriate key.
        /// </returns>
        public KeyPairInformation GenerateRsaKeyPair(int keySize, String userId, String password)
        {
            // Set preferences for keys
            String compTypes = "ZIP, UNCOMPRESSED, BZIP2, ZLIB";
            String hashTypes = "SHA256, SHA384, SHA512, SHA1, RIPEMD160, MD5";
            String cipherTypes = "AES_128, AES_192, AES_256, CAST5, TRIPLE_DES, TWOFISH";

            return GenerateKeyPair(keySize, userId, RSA, password, compTypes,
                    hashTypes, cipherTypes, 0);
        }

        /// <summary>
         /// Generates an instance of KeyPairInformation  
        /// </summary>
        /// <param name="keySize">The size of the keys to be generated (minimum value is 1024)</param>
        /// <param name="userId">The user id, associated with the generated keys</param>
        /// <param name="password">The password with which the NEW secret keys will be encrypted</param>
        /// <returns>KeyPairInformation instance which represents the generated private key. 
        /// Returns <b><i>null</i></b> if there is no appropriate key.
        /// </returns>
        public KeyPairInformation GenerateElgamalKeyPair(int keySize, String userId, String password)
        {
            // Set preferences for keys
            String compTypes = "ZIP, UNCOMPRESSED, BZIP2, ZLIB";
            String hashTypes = "SHA256, SHA384, SHA512, SHA1, RIPEMD160, MD5";
            String cipherTypes = "AES_128, AES_192, AES_256, CAST5, TRIPLE_DES, TWOFISH";

            return GenerateKeyPair(keySize, userId, ELGAMAL, password, compTypes,
                    hashTypes, cipherTypes, 0);
        }

        /// <summary>
        /// Generates an instance of KeyPairInformation  
        /// </summary>
        /// <param name="keySize">The size of the keys to be generated (minimum value is 1024)</param>
        /// <param name="userId">The user id, associated with the generated keys</param>
        /// <param name="password">The password with which the NEW secret keys will be encrypted</param>
        /// <returns>KeyPairInformation instance which represents the generated private key. 
        /// Returns <b><i>null</i></b> if there is no appropriate key.
        /// </returns>
        public KeyPairInformation GenerateKeyPair(int keySize, String userId, String password)
        {
            // Set preferences for keys
            String compTypes = "BZIP2, ZLIB, ZIP, UNCOMPRESSED";
            String hashTypes = "SHA256, SHA384, SHA512, SHA1, RIPEMD160, MD5";
            String cipherTypes = "AES_256, AES_192, AES_128, CAST5, TRIPLE_DES, TWOFISH";
           
            return GenerateKeyPair(keySize, userId, RSA, password, compTypes,
                   hashTypes, cipherTypes, 0);
        }

        /// <summary>
        /// Generates an instance of KeyPairInformation  
        /// </summary>
        /// <param name="keySize">The size of the keys to be generated</param>
        /// <param name="userId">The user id, associated with the generated keys</param>
        /// <param name="keyAlgorithm">The algorithm with which the keys will be secured.
        /// Advisable algorithms are <b>RSA or ELGAMAL </b></param> 
        /// <param name="password">The password with which the NEW secret keys will be encrypted</param>
        /// <param name="compressionTypes">List of values containing the preferred compression algorithms for the generated keys</param>
        /// <param name="hashingAlgorithmTypes">List of hash algorithm values to set as preferred hashing algorithms for the generated keys</param>
        /// <param name="cipherTypes">List of values containning the preferred symmetric encryption algorithms</param>
        /// <returns>KeyPairInformation instance which represents the generated private key. 
        /// Returns <b><i>null</i></b> if there is no appropriate key.
        /// </returns>        
        public KeyPairInformation GenerateKeyPair(int keySize, String userId, KeyAlgorithm keyAlgorithm, String password,
                                                    CompressionAlgorithm[] compressionTypes,
                                                      HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes)
        {
            return GenerateKeyPair(keySize, userId, keyAlgorithm.ToString(), password,
                    ToString(compressionTypes), ToString(hashingAlgorithmTypes),
                        ToString(cipherTypes), 0);
        }

        /// <summary>
        /// Generates an instance of KeyPairInformation  
        /// </summary>
        /// <param name="keySize">The size of the keys to be generated</param>
        /// <param name="userId">The user id, associated with the generated keys</param>
        /// <param name="keyAlgorithm"> The algorithm with which the keys will be secured.
        /// Advisable algorithms are <b>RSA or ELGAMAL </b></param>
        /// <param name="password">The password with which the NEW secret keys will be encrypted</param>
        /// <param name="compressionTypes">List of values containing the preferred compression algorithms for the generated keys</param>
        /// <param name="hashingAlgorithmTypes">List of hash algorithm values to set as preferred hashing algorithms for the generated keys</param>
        /// <param name="cipherTypes">List of values containning the preferred symmetric encryption algorithms</param>
        /// <returns>KeyPairInformation instance which represents the generated private key. 
        /// Returns <b><i>null</i></b> if there is no appropriate key.
        /// </returns>      
        public KeyPairInformation GenerateKeyPair(int keySize, String userId, String keyAlgorithm, String password,
                                                   String compressionTypes, String hashingAlgorithmTypes,
                                                       String cipherTypes)
        {
            return GenerateKeyPair(keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes,
                   cipherTypes, 0);
        }

        /// <summary>
        /// Generates an instance of KeyPairInformation  
        /// </summary>
        /// <param name="keySize">The size of the keys to be generated</param>
        /// <param name="userId">The user id, associated with the generated keys</param>
        /// <param name="keyAlgorithm"> The algorithm with which the keys will be secured.
        /// Advisable algorithms are <b>RSA or ELGAMAL </b></param>
        /// <param name="password">The password with which the NEW secret keys will be encrypted</param>
        /// <param name="compressionTypes">List of values containing the preferred compression algorithms for the generated keys</param>
        /// <param name="hashingAlgorithmTypes">List of hash algorithm values to set as preferred hashing algorithms for the generated keys</param>
        /// <param name="cipherTypes">List of values containning the preferred symmetric encryption algorithms</param>
        /// <param name="validToDate">The expiration date of the key pair</param> 
        /// <returns>KeyPairInformation instance which represents the generated private key. 
        /// Returns <b><i>null</i></b> if there is no appropriate key.
        /// </returns>        
        public KeyPairInformation GenerateKeyPair(int keySize, String userId, KeyAlgorithm keyAlgorithm, String password,
                                                CompressionAlgorithm[] compressionTypes,
                                                HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes,
                                                DateTime validToDate)
        {
            // Whole days only, as above, and a date not in the future is refused.
            TimeSpan activeTime = validToDate.Subtract(DateTime.Now);

            return GenerateKeyPair(keySize, userId, keyAlgorithm.ToString(), password,
                    ToString(compressionTypes), ToString(hashingAlgorithmTypes),
                        ToString(cipherTypes), ValidDays(activeTime, "validToDate"));
        }

         /// <summary>
        /// Generates an instance of KeyPairInformation  
        /// </summary>
        /// <param name="keySize">The size of the keys to be generated</param>
        /// <param name="userId">The user id, associated with the generated keys</param>
        /// <param name="keyAlgorithm"> The algorithm with which the keys will be secured.
        /// Advisable algorithms are <b>RSA or ELGAMAL </b></param>
        /// <param name="password">The password with which the NEW secret keys will be encrypted</param>
        /// <param name="compressionTypes">List of values containing the preferred compression algorithms for the generated keys</param>
        /// <param name="hashingAlgorithmTypes">List of hash algorithm values to set as preferred hashing algorithms for the generated keys</param>
        /// <param name="cipherTypes">List of values containning the preferred symmetric encryption algorithms</param>
        /// <param name="validToDate">The expiration date of the key pair</param> 
        /// <returns>KeyPairInformation instance which represents the generated private key. 
        /// Returns <b><i>null</i></b> if there is no appropriate key.
        /// </returns>       
        public KeyPairInformation GenerateKeyPair(int keySize, String userId, String keyAlgorithm, String password, String compressionTypes,
                                                  String hashingAlgorithmTypes, String cipherTypes, DateTime validToDate)
        {
            // Same day rounding as the other expiring overloads.
            TimeSpan activeTime = validToDate.Subtract(DateTime.Now);
            return GenerateKeyPair(keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes,
                   cipherTypes, ValidDays(activeTime, "validToDate"));
        }

        /// <summary>
        /// Whole days in activeTime, and at least one, as zero days or less would give a key that
        /// never expires. A time not in the future is refused, naming paramName as the cause.
        /// </summary>
        internal static long ValidDays(TimeSpan activeTime, string paramName)
        {
            long days = Math.Max(activeTime.Days, 1);
            if (activeTime <= TimeSpan.Zero)
            {
                throw new ArgumentException("The expiration date must be in the future.", paramName);
            }
            return days;
        }

        /// <summary>
        /// First calls PGPKeyStore::CreateKeyRingGenerator to obtain the generator and later calls 
        /// PGPKeyStore::GenerateSecretKeyRing() and PGPKeyStore::GeneratePublicKeyRing() to obtain single pair
        ///(@see PGPKeyStore::generateSecretKeyRing and  @see PGPKeyStore::generatePublicKeyRing)
        /// </summary>
        /// <param name="keySize">The size of the keys to be generated</param>
        /// <param name="userId">The user id, associated with the generated keys</param>
        /// <param name="keyAlgorithm"> The algorithm with which the keys will be secured.
        /// Advisable algorithms are <b>RSA or ELGAMAL </b></param>
        /// <param name="password">The password with which the NEW secret keys will be encrypted</param>
        /// <param name="compressionTypes">List of values containing the preferred compression algorithms for the generated keys</param>
        /// <param name="hashingAlgorithmTypes">List of hash algorithm values to set as preferred hashing algorithms for the generated keys</param>
        /// <param name="cipherTypes">List of values containning the preferred symmetric encryption algorithms</param>
        /// <param name="expirationAfterDays">Specifies after how many days the key pair will expire.</param>
        /// <returns>KeyPairInformation instance which represents the generated private key. 
        /// Returns <b><i>null</i></b> if there is no appropriate key.
        /// </returns>       
        public KeyPairInformation GenerateKeyPair(int keySize, String userId, String keyAlgorithm, String password, String compressionTypes,
                                                           String hashingAlgorithmTypes, String cipherTypes, long expirationAfterDays)
        {
            // Generates one master key and one encryption subkey, adds both rings to the
            // collections, indexes them, and saves when AutoSave is on.
            Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyRingGenerator ringGen =
                CreateKeyRingGenerator(pgp6Compatible, keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes, cipherTypes, expirationAfterDays);

            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing sKeys = ringGen.GenerateSecretKeyRing();
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pKeys = ringGen.GeneratePublicKeyRing();

            secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, sKeys);
            pubCollection = PgpPublicKeyRingBundle.AddPublicKeyRing(pubCollection, pKeys);

            // On_AddPublicKey creates the KeyPairInformation entry. The lookup below therefore
            // always finds it for a freshly generated key id.
            On_AddPublicKey(pKeys);
            KeyPairInformation info = (KeyPairInformation)keys[pKeys.GetPublicKey().KeyId];
            info.PublicRing = pKeys;
            info.PrivateRing = sKeys;

            keys[sKeys.GetPublicKey().KeyId] = info;

            if (autoSave)
            {
                Save();
            }

            return info;
        }
        #endregion

        #region TRUST 

        /// <summary>
        /// Set the Valid Key assertion for the given public key. 
        /// </summary>
        /// <remarks>
        /// Valid keys provide one trust metric.
        /// </remarks>
        public void SetTrust(long keyId, TrustLevel trustValue)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(keyId);
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey = publicKeyRing.GetPublicKey();

            Org.BouncyCastle.Bcpg.TrustPacket trust = new Org.BouncyCastle.Bcpg.TrustPacket((int)trustValue);

            // The library exposes no setter for a key's trust packet, so the private field is set
            // by reflection. This depends on the field keeping the name "trustPk" in the
            // referenced library.
            ReflectionUtils.SetPrivateField(publicKey, "trustPk", trust);

            // Removing and reinserting the same key rebuilds the ring with the updated trust
            // packet. ReplacePublicKeyRing then stores it and may save.
            publicKeyRing = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing.RemovePublicKey(publicKeyRing, publicKey);
            publicKeyRing = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing.InsertPublicKey(publicKeyRing, publicKey);

            ReplacePublicKeyRing(publicKeyRing);
        }

        /// <summary>
        /// Set the Valid Key assertion for the given public key. 
        /// </summary>
        /// <remarks>
        /// Valid keys provide one trust metric.
        /// </remarks>
        public void SetTrust(string userId, TrustLevel trustValue)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(userId);
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey = publicKeyRing.GetPublicKey();

            Org.BouncyCastle.Bcpg.TrustPacket trust = new Org.BouncyCastle.Bcpg.TrustPacket((int)trustValue);

            // Same reflection step as the key-id overload, so it carries the same dependency on
            // the field name.
            ReflectionUtils.SetPrivateField(publicKey, "trustPk", trust);

             publicKeyRing = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing.RemovePublicKey(publicKeyRing, publicKey);
             publicKeyRing = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing.InsertPublicKey(publicKeyRing, publicKey);

             ReplacePublicKeyRing(publicKeyRing);     
        }

        /// <summary>
        /// Checks weather a key is trusted
        /// </summary>
        /// <param name="keyToCheck">The key to be checked</param>
        /// <returns>true if the given key for validation is trusted</returns>
        public bool IsTrusted(long keyId)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(keyId);
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey = publicKeyRing.GetPublicKey();

            if (IsTrustedInKeyStore(keyId))
            {
                return true;
            }

            // search for all certifiers and check if some of them is in the keystore and trusted
            foreach (Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature certifier in publicKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                if (certifier.KeyId != publicKey.KeyId && IsTrustedIntroducer(certifier.KeyId))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks weather the key with the given user id is trusted
        /// </summary>
        /// <param name="userId">The user id of the key to be checked</param>
        /// <returns>true if the given key for validation is trusted</returns>
        public bool IsTrusted(string userId)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(userId);
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey = publicKeyRing.GetPublicKey();

            if (IsTrustedInKeyStore(publicKey.KeyId))
            {
                return true;
            }

            // search for all certifiers and check if some of them is in the keystore and trusted
            foreach (Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature certifier in publicKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                if (certifier.KeyId != publicKey.KeyId && IsTrustedIntroducer(certifier.KeyId))
                {
                    return true;
                }
            }

            return false;
        }


         /// <summary>
        /// Signs the key with a specified private key
        /// </summary>
        /// <param name="keyId">The Key Id to be signed</param>
        /// <param name="signingPassword">he password(passphrase) of the signing key. This is required to access the secret key.</param>
        /// <param name="signingKeyId">The signing key's id.</param>
        public void SignPublicKey(long keyId, long signingKeyId, string signingPassword)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey pubKey = pubRing.GetPublicKey();
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey certKey = null;

            try
            {
                //find the signing key
                certKey = secCollection.GetSecretKey(signingKeyId);
            }
            catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ex)
            {
                throw BaseLib.newPGPException(ex);
            }

            if (certKey == null)
            {
                throw new WrongPrivateKeyException("No key found with Key Id: "+signingKeyId);
            }


            // The certification is bound to the key's first user id. A key with no user ids is
            // certified over the empty string.
            string keyUserId = "";
            IEnumerator enumer = pubKey.GetUserIds().GetEnumerator();

            while (enumer.MoveNext())
            {
                keyUserId = (string)enumer.Current;
                break;
            }

            // The signature uses the signer's algorithm and SHA-1 with DefaultCertification, which
            // is the type IsTrusted scans for.
            InternalSignKey(pubRing, pubKey, keyUserId, certKey, signingPassword);
        }

        /// <summary>
        /// Set the key with a specified Key Id as trusted introducer <see cref="TrustLevel"/> 
        /// by signing it with a specified private key
        /// </summary>
        /// <param name="keyId">The Key Id that is going to be set as a Trusted Introducer</param>
        /// <param name="signingKeyPassword">he password(passphrase) of the signing key. This is required to access the secret key.</param>
        /// <param name="signingKeyId">The Key Id of the Key which will sign the public key. This is the person who approves the trusted introducer</param>
        public void SignPublicKeyAsTrustedIntroducer(long keyId, long signingKeyId, string signingKeyPassword)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey pubKey = pubRing.GetPublicKey();
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey certKey = null;

            try
            {
                //find the signing key
                certKey = secCollection.GetSecretKey(signingKeyId);
            }
            catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ex)
            {
                throw BaseLib.newPGPException(ex);
            }

            if (certKey == null)
            {
                throw new WrongPrivateKeyException("No key found with Key Id: " + signingKeyId);
            }

            string keyUserId = "";
            
            IEnumerator enumer = pubKey.GetUserIds().GetEnumerator();

            while (enumer.MoveNext())
            {
                keyUserId = (string)enumer.Current;
                break;
            }

            InternalSignKeyAsTrustedIntroducer(pubRing, pubKey, keyUserId, certKey, signingKeyPassword);
        }

        /// <summary>
        /// Set the key as trusted introducer <see cref="TrustLevel"/> by signing it
        /// with a specified private key
        /// </summary>
        /// <param name="userId">The UserId of the key to be signed as trusted introducer.</param>
        /// <param name="signingKeyPassword">he password(passphrase) of the signing key. This is required to access the secret key.</param>
        /// <param name="signingKeyId">The UserId of the key which signs the public key. This is the person who approves the trusted introducer</param>
        public void SignPublicKeyAsTrustedIntroducer(string userId, long signingKeyUserId, string signingKeyPassword)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pubRing = FindPublicKeyRing(userId);
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey pubKey = pubRing.GetPublicKey();
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey certKey = null;

            try
            {
                //find the signing key
                certKey = secCollection.GetSecretKey(signingKeyUserId);
            }
            catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ex)
            {
                throw BaseLib.newPGPException(ex);
            }

            if (certKey == null)
            {
                throw new WrongPrivateKeyException("No key found with Key Id: " + signingKeyUserId);
            }

            // userId may be a partial user id or a hex key id, so the key's own first user id is certified.
            string keyUserId = "";

            IEnumerator enumer = pubKey.GetUserIds().GetEnumerator();

            while (enumer.MoveNext())
            {
                keyUserId = (string)enumer.Current;
                break;
            }

            InternalSignKeyAsTrustedIntroducer(pubRing, pubKey, keyUserId, certKey, signingKeyPassword);
        }


        #region INTERNAL METHODS
        private void InternalSignKey(Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pubRing, Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey pubKey, string keyUserId, Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey certKey, string signPassword)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureGenerator sGen = null;

            try
            {
                sGen = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureGenerator(certKey.PublicKey.Algorithm, HashAlgorithmTag.Sha1);
                sGen.InitSign(PgpSignature.DefaultCertification, BaseLib.ExtractPrivateKey(certKey, signPassword));

                PgpSignature certification = sGen.GenerateCertification(keyUserId, pubKey);
                pubKey = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey.AddCertification(pubKey, keyUserId, certification);
            }
            catch(Exception ex) 
            {
                if(ex is PGPException)
                {
                    throw ex;
                }
                throw new PGPException("exception creating signature: " + ex, ex);
            }

            pubRing = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing.RemovePublicKey(pubRing, pubKey);
            pubRing = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing.InsertPublicKey(pubRing, pubKey);

            ReplacePublicKeyRing(pubRing);  
        }

        /// <summary>
        /// method signs a key as a trusted introducer ( cross certification ).
        /// <b><i>pubRing</i></b> is the ring, containing the full public key that will be signed
        /// </summary>
        private void InternalSignKeyAsTrustedIntroducer(Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pubRing, Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey pubKey, string keyUserId, Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey certKey, string signPassword)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureGenerator sGen = null;

            try
            {
                sGen = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureGenerator(certKey.PublicKey.Algorithm, HashAlgorithmTag.Sha1);
                sGen.InitSign(PgpSignature.DefaultCertification, BaseLib.ExtractPrivateKey(certKey, signPassword));

                Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator spGen = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator();

                // The creation time and trust level go into the hashed area, so they are covered
                // by the signature. IsTrustedIntroducer looks for the TrustSig subpacket there.
                spGen.SetSignatureCreationTime(false, DateTime.UtcNow);

                // Depth 1 lets the signed key introduce others directly, one level down.
                spGen.SetTrust(false, 1, TrustDepthType.COMPLETE);

                sGen.SetHashedSubpackets(spGen.Generate());

                PgpSignatureSubpacketGeneratorExtended spGen2 = new PgpSignatureSubpacketGeneratorExtended();
                // The issuer key id is placed in the unhashed area, where it names the signer
                // without being signed itself.
                spGen2.SetIssuerKeyID(false, certKey.KeyId);

                sGen.SetUnhashedSubpackets(spGen2.Generate());

                 PgpSignature certification = sGen.GenerateCertification(keyUserId, pubKey);

                pubKey = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey.AddCertification(pubKey, keyUserId, certification);
            }
            catch (Exception ex)
            {
                throw new PGPException("exception creating signature: " + ex, ex);
            }

            pubRing = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing.RemovePublicKey(pubRing, pubKey);
            pubRing = Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing.InsertPublicKey(pubRing, pubKey);

            ReplacePublicKeyRing(pubRing);  
        }

        /// <summary>
        /// Trust comes from the cached KeyPairInformation, so keyId must have an entry in keys. A
        /// PgpException while probing the secret collection yields false, not an error.
        /// </summary>
        private bool IsTrustedInKeyStore(long keyId)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing publicKeyRing = FindPublicKeyRing(keyId);
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey = publicKeyRing.GetPublicKey();
            KeyPairInformation kpi = (KeyPairInformation)keys[publicKey.KeyId];

            TrustLevel trusted = kpi.Trust;

            if (trusted >= TrustLevel.COMPLETE)
            {
                return true;
            }

            foreach (Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature certifier in publicKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                if (certifier.KeyId != publicKey.KeyId)
                {
                    try
                    {
                        if (secCollection.Contains(certifier.KeyId))
                        {
                            return true;
                        }
                    }
                    catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException) { return false; }
                }
            }

            return false;

        }

        /// <summary>
        /// An introducer is a key carrying a non-self certification whose hashed subpackets include
        /// a trust signature, where the certifier's secret key is held in this store.
        /// </summary>
        private bool IsTrustedIntroducer(long keyId)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing publicKeyRing = GetPublicKeyRing(keyId);
            if (publicKeyRing == null)
            {
                return false;
            }
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey = publicKeyRing.GetPublicKey();

            foreach (Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature certifier in publicKey.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                if (certifier.KeyId != publicKey.KeyId && certifier.HasSubpackets)
                {
                    Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketVector subpacketVector = certifier.GetHashedSubPackets();
                    Org.BouncyCastle.Bcpg.SignatureSubpacket trustSignature = subpacketVector.GetSubpacket(Org.BouncyCastle.Bcpg.SignatureSubpacketTag.TrustSig);

                    if (trustSignature != null)
                    {
                        try
                        {
                            if (secCollection.Contains(certifier.KeyId))
                            {
                                return true;
                            }
                        }
                        catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException) { return false; }
                    }
                }
            }

            return false;
        }
        #endregion
        #endregion
        #region Generate methods

        /// <summary>
        /// Tries to generate a String with the specified settings. Creates a PGPKeyRingGenerator instance using the specified settings. 
        /// This is nested method - it is used by all GenerateKeyPair methods
        /// </summary>
        /// <param name="keySize">The size of the keys to be generated </param>
        /// <param name="userId"> The user id, associated with the generated keys </param>
        /// <param name="keyAlgorithm">The algorithm with which the keys will be secured.
        ///  Advisable algorithms are <b>RSA or ELGAMAL </b></param>
        /// <param name="password">The password with which the NEW secret keys will be encrypted</param>
        /// <param name="compressionTypes">List of values containing the preferred compression algorithms for the generated keys</param>
        /// <param name="hashingAlgorithmTypes">List of hash algorithm values to set as preferred hashing algorithms for the generated keys</param>
        /// <param name="cipherTypes"> List of values containning the preferred symmetric encryption algorithms </param>
        /// <param name="expirationAfterDays">Specifies after how many days the key pair will expire.</param>
        /// <returns>PgpKeyRingGenerator object that can generate single key pair</returns>        
        internal static Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyRingGenerator CreateKeyRingGenerator(bool pgp6Compatible, int keySize, String userId, String keyAlgorithm, String password, String compressionTypes, String hashingAlgorithmTypes, String cipherTypes, long expirationAfterDays)
        {
            // Preference lists arrive as comma-separated names, for example "AES_256, AES_128".
            // Entries are trimmed and matched ignoring case, and an unknown name throws
            // ArgumentException.
            Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyRingGenerator keyRingGen = null;
            
            //Geting the preferred cipher algorithms for the generated keys                    
                string[] cipheringAlgorithmStrings = cipherTypes.Split(',');
                System.Collections.IList ciphers = BaseLib.CreateArrayList();
                for (int k = 0; k < cipheringAlgorithmStrings.Length; k++)
                {
                    // Splitting an empty string yields one empty element. This check makes "" mean
                    // "no cipher preference" instead of an unknown-name error.
                    if ((cipheringAlgorithmStrings.Length == 1) &&
                        (String.Empty.Equals(cipheringAlgorithmStrings[0]))) break;

                    string currentCipher = cipheringAlgorithmStrings[k].Trim();

                    if ("TRIPLE_DES".Equals(currentCipher, StringComparison.InvariantCultureIgnoreCase))
                    {
                        ciphers.Add(SymmetricKeyAlgorithmTag.TripleDes);
                    }
                    else if ("CAST5".Equals(currentCipher, StringComparison.InvariantCultureIgnoreCase))
                    {
                        ciphers.Add(SymmetricKeyAlgorithmTag.Cast5);
                    }
                    else if ("BLOWFISH".Equals(currentCipher, StringComparison.InvariantCultureIgnoreCase))
                    {
                        ciphers.Add(SymmetricKeyAlgorithmTag.Blowfish);
                    }
                    else if ("AES_128".Equals(currentCipher, StringComparison.InvariantCultureIgnoreCase))
                    {
                        ciphers.Add(SymmetricKeyAlgorithmTag.Aes128);
                    }
                    else if ("AES_192".Equals(currentCipher, StringComparison.InvariantCultureIgnoreCase))
                    {
                        ciphers.Add(SymmetricKeyAlgorithmTag.Aes192);
                    }
                    else if ("AES_256".Equals(currentCipher, StringComparison.InvariantCultureIgnoreCase))
                    {
                        ciphers.Add(SymmetricKeyAlgorithmTag.Aes256);
                    }
                    else if ("TWOFISH".Equals(currentCipher, StringComparison.InvariantCultureIgnoreCase))
                    {
                        ciphers.Add(SymmetricKeyAlgorithmTag.Twofish);
                    }
                    else if ("DES".Equals(currentCipher, StringComparison.InvariantCultureIgnoreCase))
                    {
                        ciphers.Add(SymmetricKeyAlgorithmTag.Des);
                    }
                    else if ("SAFER".Equals(currentCipher, StringComparison.InvariantCultureIgnoreCase))
                    {
                        ciphers.Add(SymmetricKeyAlgorithmTag.Safer);
                    }
                    else if ("IDEA".Equals(currentCipher, StringComparison.InvariantCultureIgnoreCase))
                    {
                        ciphers.Add(SymmetricKeyAlgorithmTag.Idea);
                    }
                    else
                    {
                        GenerateKeyPairException("cipherTypes", currentCipher, "TRIPLE_DES, CAST5, BLOWFISH, AES_128, AES_192, AES_256, TWOFISH, DES, SAFER");
                    }
                }

                int[] symetricAlgorithms = new int[ciphers.Count];
                for (int k = 0; k < symetricAlgorithms.Length; k++)
                {
                    symetricAlgorithms[k] = (int)ciphers[k];
                }

                // Geting the preferred hashing algorithms              
                
                string[] hashingAlgorithmStrings = hashingAlgorithmTypes.Split(',');
                System.Collections.IList hashingAlgorithms = BaseLib.CreateArrayList();

                // An empty string leaves the hash list empty. Unlike the cipher list, there is no
                // check for a single empty entry.
                if (!String.Empty.Equals(hashingAlgorithmTypes))
                {
                    for (int k = 0; k < hashingAlgorithmStrings.Length; k++)
                    {
                        string currentHashAlg = hashingAlgorithmStrings[k].Trim();
                        hashingAlgorithms.Add(PGPLib.ParseHashAlgorithm(currentHashAlg));
                    }                   
                }

                int[] hashing = new int[hashingAlgorithms.Count];
                for (int k = 0; k < hashing.Length; k++)
                {
                    hashing[k] = (int)hashingAlgorithms[k];
                }
                //Geting the preferred compression algorithms               
                
                string[] compressionAlgorithmStrings = compressionTypes.Split(',');
                System.Collections.IList compression = BaseLib.CreateArrayList();

                if (!String.Empty.Equals(compressionTypes))
                {
                    for (int k = 0; k < compressionAlgorithmStrings.Length; k++)
                    {
                        string currentCompAlg = compressionAlgorithmStrings[k].Trim();
                         compression.Add(PGPLib.ParseCompressionAlgorithm(currentCompAlg));
                    }                   
                }

                int[] comp = new int[compression.Count];
                for(int k = 0; k < comp.Length; k++)
                {
                    comp[k] = (int)compression[k];
                }
            

            // DSA and ELGAMAL produce the same ring: a DSA master key for signing and
            // certification, plus an ElGamal encryption subkey.
            if (ELGAMAL.Equals(keyAlgorithm, StringComparison.InvariantCultureIgnoreCase) || DSA.Equals(keyAlgorithm, StringComparison.InvariantCultureIgnoreCase))
            {
                DsaParametersGenerator dsaParametersGenerator = new DsaParametersGenerator();
                
                 // The DSA master is always 1024 bits with certainty 25. keySize only affects the
                 // ElGamal subkey.
                 dsaParametersGenerator.Init(
                          1024, //size
						  25,  // certanty
						  new SecureRandom());	
                
                
                DsaKeyGenerationParameters dsaKeyGenerationParameters = new DsaKeyGenerationParameters(new SecureRandom(), dsaParametersGenerator.GenerateParameters());
                
                 DsaKeyPairGenerator dsaKeyPairGenerator = new DsaKeyPairGenerator();      
                 dsaKeyPairGenerator.Init(dsaKeyGenerationParameters);

                Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair dsaKeys = dsaKeyPairGenerator.GenerateKeyPair();

                //ELGAMAL
                ElGamal elGamalGroupGenerator = new ElGamal();
               

                // The ElGamal group comes from the CalvoRia generator. Its numbers are carried
                // into Bouncy Castle through their hex text, because the two BigInteger types do
                // not convert directly.
                CalvoRia.BC.Cipher.Math.BigInteger[][] k = elGamalGroupGenerator.Generate(keySize);

                Org.BouncyCastle.Math.BigInteger g =  new Org.BouncyCastle.Math.BigInteger(k[0][1].ToString(16), 16);
                Org.BouncyCastle.Math.BigInteger p =  new Org.BouncyCastle.Math.BigInteger(k[0][0].ToString(16), 16);

                Org.BouncyCastle.Crypto.Parameters.ElGamalParameters elGamalParameters = new Org.BouncyCastle.Crypto.Parameters.ElGamalParameters(p, g);
                ElGamalKeyGenerationParameters elGamalKeyGenerationParameters = new ElGamalKeyGenerationParameters(new SecureRandom(), elGamalParameters);
                Org.BouncyCastle.Crypto.Generators.ElGamalKeyPairGenerator elGamalKeyPairGenerator = new Org.BouncyCastle.Crypto.Generators.ElGamalKeyPairGenerator();
                
                 elGamalKeyPairGenerator.Init(elGamalKeyGenerationParameters);

                 Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair elGamalKeys = elGamalKeyPairGenerator.GenerateKeyPair();      

                //create PGPKeyPairs for secret and public keys. Note the ELGAMAL and DSA algorithms are combined together in one KeyPair
                Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair dsaKeyPair =
                        new Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair(Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.Dsa, dsaKeys, DateTime.UtcNow);
                Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair elgamalKeyPair =
                            new Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair(Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ElGamalEncrypt, elGamalKeys, DateTime.UtcNow);

                Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator gen = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator();
                               
                if (expirationAfterDays > 0)
                {
                    gen.SetKeyExpirationTime(
                        false, /* is critical */
                        expirationAfterDays * 24L * 60L * 60L); /* in seconds */               
                }

                // PGP 6 compatible keys omit key-flag subpackets and are signed without the SHA-1
                // secret-key checksum.
                if(!pgp6Compatible)
                {
                    gen.SetKeyFlags(
                                      false,
                                      KeyFlags.SIGN_DATA | KeyFlags.CERTIFY_OTHER);
                }

                // Preferences are written only when the list passes these length checks. Otherwise
                // the key carries no such preference subpacket.
                if (symetricAlgorithms.Length > 1)
                {
                    gen.SetPreferredSymmetricAlgorithms(
                            false,
                            symetricAlgorithms);
                }

                if(hashing.Length > 0)
                {
                    gen.SetPreferredHashAlgorithms(
                             false,
                             hashing);
                }


                if (comp.Length > 0)
                {
					gen.SetPreferredCompressionAlgorithms(
							false,
							comp); 
                }

                gen.SetPrimaryUserId(false, true);
                

                bool useSHA1 = true;

                if (pgp6Compatible) useSHA1 = false;

                // The master secret key is protected with CAST5 under the given password.
                keyRingGen = new Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyRingGenerator(
                                                       Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature.DefaultCertification, dsaKeyPair, userId,
                                                        SymmetricKeyAlgorithmTag.Cast5, password.ToCharArray(),
                                                        useSHA1,
                                                        gen.Generate(),
                                                        null,
                                                        new SecureRandom());
                                
                Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator subkeySubpacketGenerator = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator();

                // Add signature subpackets to the subkey
                // free any ususual algorithm settings - the subkeys have their own capabilities
                if(!pgp6Compatible)
                {
                    // The true flag marks the subkey's key flags as critical.
                    subkeySubpacketGenerator.SetKeyFlags(
                                     true,

                                     KeyFlags.ENCRYPT_COMMS
                                       | KeyFlags.ENCRYPT_STORAGE);
                }
                

                keyRingGen.AddSubKey(elgamalKeyPair, subkeySubpacketGenerator.Generate(),
                        null);
            }
            else if(RSA.Equals(keyAlgorithm, StringComparison.InvariantCultureIgnoreCase))
            {
                Org.BouncyCastle.Crypto.IAsymmetricCipherKeyPairGenerator kpg = Org.BouncyCastle.Security.GeneratorUtilities.GetKeyPairGenerator(RSA);

               // 0x10001 = 65537 is the public exponent, and 25 is the prime-test certainty.
               kpg.Init(new Org.BouncyCastle.Crypto.Parameters.RsaKeyGenerationParameters(
                           Org.BouncyCastle.Math.BigInteger.ValueOf(0x10001), //this code comes from the openssl version of genKey code
                                      new SecureRandom(), keySize,
                                                 25));

               Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator masterSubpacketGenerator = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator();


                if (expirationAfterDays > 0)
                {
                    masterSubpacketGenerator.SetKeyExpirationTime(
                        false, /* is critical */
                        (expirationAfterDays * 24 * 60 * 60)); /* in seconds */

                }

                masterSubpacketGenerator.SetKeyFlags(
                                     false,
                                     KeyFlags.SIGN_DATA | KeyFlags.CERTIFY_OTHER);

                if (symetricAlgorithms.Length > 1)
                {
                    masterSubpacketGenerator.SetPreferredSymmetricAlgorithms(
                             false,
                             symetricAlgorithms);
                }

                if(hashing.Length > 1)
                {
                    masterSubpacketGenerator.SetPreferredHashAlgorithms(
                             false,
                             hashing);
                }


                if (comp.Length > 1)
                {
					masterSubpacketGenerator.SetPreferredCompressionAlgorithms(
							false,
							comp);       
                }

                 masterSubpacketGenerator.SetPrimaryUserId(
                                 false,
                                 true);



                Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketVector masterKeySubpackets = masterSubpacketGenerator.Generate();

                // Two independent RSA pairs are created: the first becomes the signing/certifying
                // master, the second the encryption subkey.
                Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair masterKeys = kpg.GenerateKeyPair();
                Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair encryptionKeys = kpg.GenerateKeyPair();
                 

                Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair    keyPair = new Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair(
                    Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.RsaGeneral, masterKeys, DateTime.UtcNow);

               Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair subkeyPair = new Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair(
                Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.RsaGeneral, encryptionKeys, DateTime.UtcNow);


                keyRingGen = new Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyRingGenerator(
                                            Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature.DefaultCertification, keyPair, userId,
                                                    SymmetricKeyAlgorithmTag.Cast5, password.ToCharArray(), 
                                                    true, masterKeySubpackets, (Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketVector)null,
                                                     new SecureRandom());

                Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator subkeySubpacketGenerator = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator();

                // Add signature subpackets to the subkey
                // free any ususual algorithm settings - the subkeys have their own capabilities
                subkeySubpacketGenerator.SetKeyFlags(
                                     false,

                                     KeyFlags.ENCRYPT_COMMS
                                       | KeyFlags.ENCRYPT_STORAGE);

       

                 keyRingGen.AddSubKey(subkeyPair, subkeySubpacketGenerator.Generate(),
                        null);


            }
            else if(EC.Equals(keyAlgorithm, StringComparison.InvariantCultureIgnoreCase)) {

                Org.BouncyCastle.Crypto.IAsymmetricCipherKeyPairGenerator kpg = Org.BouncyCastle.Security.GeneratorUtilities.GetKeyPairGenerator(EC);

               SecureRandom random = new SecureRandom();                              

               DerObjectIdentifier oid = NistNamedCurves.GetOid("P-256");

               // keySize picks the NIST curve: up to 256 gives P-256, 257 to 520 gives P-384, and
               // 521 or more gives P-521. For example, 300 selects P-384.
               if ((keySize > 256) && (keySize < 521))
               {
                    oid =  NistNamedCurves.GetOid("P-384");
               }
               else if(keySize >= 521)
               {
                   oid =  NistNamedCurves.GetOid("P-521");
               }

              kpg.Init(new Org.BouncyCastle.Crypto.Parameters.ECKeyGenerationParameters(oid,
                                      random));
		                
               Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator masterSubpacketGenerator = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator();

                if (expirationAfterDays > 0)
                {
                    masterSubpacketGenerator.SetKeyExpirationTime(
                        false, /* is critical */
                        (expirationAfterDays * 24 * 60 * 60)); /* in seconds */
                 }

                masterSubpacketGenerator.SetKeyFlags(
                                     false,
                                     KeyFlags.SIGN_DATA | KeyFlags.CERTIFY_OTHER);

                if (symetricAlgorithms.Length > 1)
                {
                    masterSubpacketGenerator.SetPreferredSymmetricAlgorithms(
                             false,
                             symetricAlgorithms);
                }

                if (hashing.Length > 1)
                {
                    masterSubpacketGenerator.SetPreferredHashAlgorithms(
                             false,
                             hashing);
                }


                if (comp.Length > 1)
                {
					masterSubpacketGenerator.SetPreferredCompressionAlgorithms(
							false,
							comp);          
                }

                 masterSubpacketGenerator.SetPrimaryUserId(                                 
                                 false,
                                 true);

                 Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketVector masterKeySubpackets = masterSubpacketGenerator.Generate();

                Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair masterKeys = kpg.GenerateKeyPair();
                Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair encryptionKeys = kpg.GenerateKeyPair();

                ECPrivateKeyParameters encryptionPrivateKey = (ECPrivateKeyParameters)encryptionKeys.Private;
                // The second EC pair is re-wrapped as ECDH private parameters so it can serve as
                // the encryption subkey.
                ECDHPrivateKeyParameters ecdhPrivateKey = new ECDHPrivateKeyParameters(EC,
                              encryptionPrivateKey.D, encryptionPrivateKey.PublicKeyParamSet, (int)HashAlgorithmTag.Sha384, (int)SymmetricKeyAlgorithmTag.Aes256, new byte[0]);
                AsymmetricCipherKeyPair ecdhKeyPair = new AsymmetricCipherKeyPair(encryptionKeys.Public, ecdhPrivateKey);


                Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair keyPair = new Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair(
                Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ECDsa, masterKeys, DateTime.UtcNow);

               Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair subkeyPair = new Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair(
                Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.EC, ecdhKeyPair, DateTime.UtcNow);

                keyRingGen = new Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyRingGenerator(
                                            Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature.DefaultCertification, keyPair, userId, 
                                                    SymmetricKeyAlgorithmTag.Aes256, password.ToCharArray(), 
                                                    true, masterKeySubpackets, (Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketVector)null,
                                                   random );

                Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator subkeySubpacketGenerator = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator();

                // Add signature subpackets to the subkey
                // free any ususual algorithm settings - the subkeys have their own capabilities
                subkeySubpacketGenerator.SetKeyFlags(
                                     false,

                                     KeyFlags.ENCRYPT_COMMS
                                       | KeyFlags.ENCRYPT_STORAGE);

                 keyRingGen.AddSubKey(subkeyPair, subkeySubpacketGenerator.Generate(),
                        null);


            }
            else
            {
                // An unrecognised algorithm name throws here, so a null generator is never
                // returned.
                GenerateKeyPairException("keyAlgorithm", keyAlgorithm, RSA + ", " + ELGAMAL + ", " + EC);
            }

            return keyRingGen;
        }

        /// <summary>
        /// Save the given key store in the connected FileStream (it needs to be writable), <br/>
        /// if it isn't an exception is thrown. Only key stores loaded from 'secure ring files' can 
        /// make use of this function, any other key store will have to be saved with the passphrase
        /// used transferred explicitly.
        /// </summary>
        /// <param name="secOut"></param>
        private void Store(Stream @out, string password)
        {
            // The store is written with AES-256, and the true flag adds the integrity packet that
            // LoadFromStreamInternal insists on when reading.
            Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedDataGenerator pbeGen =  new Org.BouncyCastle.Bcpg.OpenPgp.PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, true);
            
            try
            {
                pbeGen.AddMethod(password.ToCharArray());

                // 1 << 10 = 1024 bytes. The encrypted output is written in partial packets of this
                // size, so the total length need not be known in advance.
                using (Stream cOut = pbeGen.Open(@out, new byte[1 << 10]))
                {
                    // The order is fixed: the public collection first, then the secret one.
                    // LoadFromStreamInternal reads them back in exactly this order.
                    WriteCollection(cOut, "pubring.gpg", pubModifiedDate, GetPublicKeysData());
                    WriteCollection(cOut, "secring.gpg", secModifiedDate, GetSecretKeysData());
                }
            }
            catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException e)
            {
                throw new IOException("unable to store data: " + e);
            }
        }

        private void Copy(FileInfo from, FileInfo to)
        {
            using (Stream @in = from.OpenRead())
            {
                using (Stream @out = File.Create(to.FullName))
                {
                    BaseLib.PipeAll(@in, @out);
                }
            }
        }

        /// <summary>
        /// Writes a changed public ring back into both collections and resets the cached
        /// KeyPairInformation for its key id. It throws when the key id is in neither collection.
        /// </summary>
        internal void ReplacePublicKeyRing(Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pubRing)
        {
            bool replaced = false;

            long id = pubRing.GetPublicKey().KeyId;
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing oldRing = GetPublicKeyRing(id);
            // A fresh KeyPairInformation replaces the cached entry. Anything held only on the old
            // instance is not carried over.
            KeyPairInformation kp = new KeyPairInformation();

            if (pubCollection.Contains(id))
            {
                replaced = true;

                // Removal matches by the ring's key id, so the stored old version is removed even
                // though the new ring object is passed.
                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pubRing);
                pubCollection = PgpPublicKeyRingBundle.AddPublicKeyRing(pubCollection, pubRing);

                //Update the trustLevel for current public key                
                kp.PublicRing = pubRing;                
                keys[pubRing.GetPublicKey().KeyId] = kp;  
            }

            if (secCollection.Contains(id))
            {
                replaced = true;

                Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secRing = secCollection.GetSecretKeyRing(id); 
                // The secret ring gets its public parts swapped for the new ring's, so new
                // certifications also appear when the secret ring is exported.
                secRing = Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing.ReplacePublicKeys(secRing, pubRing);

                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secRing);
                secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secRing);

                //Update the trustLevel also for current secret key                
                kp.PublicRing = pubRing;
                kp.PrivateRing = secRing;
                keys[pubRing.GetPublicKey().KeyId] = kp;           
            }

            // Throws when the key id is in neither collection.
            if (!replaced)
            {
                throw new Org.BouncyCastle.Bcpg.OpenPgp.PgpException("unknown key ring in replace");
            }

            // The user-id and hex-id lookups follow the new ring, so an added or changed user id
            // is found and a removed one is not.
            foreach (Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey oldKey in oldRing.GetPublicKeys())
            {
                On_RemovePublicKey(oldKey);
            }
            On_AddPublicKey(pubRing);

            if (autoSave)
            {
                Save();
            }
        }

        /// <summary>
        /// Display name per algorithm. DSA, ElGamal and Diffie-Hellman are all reported as
        /// "DH/DSS", because this store generates them together as one pair.
        /// </summary>
        internal static String GetAlgorithm(PublicKeyAlgorithmTag algId)
        {
            switch (algId)
            {
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.RsaGeneral: return RSA;
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.RsaEncrypt: return RSA;
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.RsaSign: return RSA;
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.Dsa: return "DH/DSS";
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ElGamalEncrypt: return "DH/DSS";
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.EC: return EC;
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ECDsa: return EC;
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ElGamalGeneral: return "DH/DSS";
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.DiffieHellman: return "DH/DSS";
                default: return "unknown";
            }
        }

        /// <summary>
        /// DSA and Diffie-Hellman map to ELGAMAL for the same reason. Unknown tags throw
        /// ArgumentException rather than returning a default.
        /// </summary>
        internal static KeyAlgorithm GetAlgorithmType(PublicKeyAlgorithmTag algId)
        {
            switch (algId)
            {
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.RsaGeneral: return KeyAlgorithm.RSA;
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.RsaEncrypt: return KeyAlgorithm.RSA;
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.RsaSign: return KeyAlgorithm.RSA;
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.Dsa: return KeyAlgorithm.ELGAMAL;
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ElGamalEncrypt: return KeyAlgorithm.ELGAMAL;
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.EC: return KeyAlgorithm.EC;
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ECDsa: return KeyAlgorithm.EC;
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.ElGamalGeneral: return KeyAlgorithm.ELGAMAL;
                case Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.DiffieHellman: return KeyAlgorithm.ELGAMAL;
                default: throw new System.ArgumentException("unknown algorithm :" + algId);
            }
        }

        /// <summary>
        /// Joins enum names with commas, for example {ZIP, ZLIB} -&gt; "ZIP,ZLIB". This is the
        /// format CreateKeyRingGenerator splits and trims.
        /// </summary>
        internal static string ToString(CompressionAlgorithm[] compressionTypes)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < compressionTypes.Length; i++)
            {
                sb.Append(compressionTypes[i]);

                if (i < compressionTypes.Length - 1)
                {
                    sb.Append(",");
                }
            }

            return sb.ToString();
        }

        internal static string ToString(HashAlgorithm[] hashTypes)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hashTypes.Length; i++)
            {
                sb.Append(hashTypes[i]);

                if (i < hashTypes.Length - 1)
                {
                    sb.Append(",");
                }
            }

            return sb.ToString();
        }

        internal static string ToString(CypherAlgorithm[] types)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < types.Length; i++)
            {
                sb.Append(types[i]);

                if (i < types.Length - 1)
                {
                    sb.Append(",");
                }
            }

            return sb.ToString();
        }

        internal void AddSecretKeyRing(Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secRing)
        {
            secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secRing);          
        }

        /// <summary>
        /// Uses the first matching ring. When nothing matches by user id, the argument is tried as
        /// a hex key id; otherwise WrongPublicKeyException is thrown.
        /// </summary>
        internal Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing FindPublicKeyRing(string userID)
        {
            ICollection pubRings = GetPublicKeyRingCollection(userID);

            if (pubRings.Count >= 1)
            {
                IEnumerator iter = pubRings.GetEnumerator();
                iter.MoveNext();

                return (Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing)iter.Current;
            }
            else if (regexHex.IsMatch(userID))
            {
                String keyIdHex = normalizeHexId(userID);

                return new Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing(GetPublicKeyWithKeyId(GetKeyIdForKeyIdHex(keyIdHex)));
            }

            throw new WrongPublicKeyException("no key found for userID: " + userID);
        }

        ///<summary>
        ///Return the public key for the given Key Id.
        /// </summary>
        /// <param name="keyID"></param>
        /// <returns>A PGPpublicKey.</returns>
        internal Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing FindPublicKeyRing(long keyId)
        {
            //Check if such key exists within the key store
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pubRing = GetPublicKeyRing(keyId);

            if (pubRing == null)
            {
                throw new WrongPublicKeyException("No public key found matching keyID: " + keyId);
            }

            return pubRing;
        }

        /// <summary>
        /// Matching public rings come first. Secret rings with no public counterpart are then
        /// turned into public rings built from their public parts.
        /// </summary>
        internal ICollection GetPublicKeyRingCollection(String userID)
        {
            try
            {
                IList list = BaseLib.CreateArrayList();
                IList lookedUp = BaseLib.CreateArrayList();

                #region from pubKeyRing file
                IEnumerator iter = pubCollection.GetKeyRings(userID, partialMatch).GetEnumerator();

                while (iter.MoveNext())
                {
                    Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pubRing = (Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing)iter.Current;
                    lookedUp.Add(pubRing.GetPublicKey().KeyId);
                    list.Add(pubRing);
                }
                #endregion


                iter = secCollection.GetKeyRings(userID, partialMatch).GetEnumerator();

                while (iter.MoveNext())
                {
                    Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secRing = (Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing)iter.Current;
                    //Only add it if it's not been added while loading from public key ring file
                    if (!lookedUp.Contains(secRing.GetPublicKey().KeyId))
                    {
                        MemoryStream ms = new MemoryStream();
                        IEnumerator keys = secRing.GetSecretKeys().GetEnumerator();

                        while (keys.MoveNext())
                        {
                            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey k = (Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey)keys.Current;

                            ms.Write(k.PublicKey.GetEncoded(), 0, k.PublicKey.GetEncoded().Length);
                        }

                        list.Add(new Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing(ms.ToArray()));
                    }
                }

                // When no user id matches, a 7 or 8 digit hex id (optionally 0x-prefixed) is tried
                // as a key id.
                if (list.Count == 0 && regexHex.IsMatch(userID))
                {
                    String keyIdHex = normalizeHexId(userID);

                    Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing kr = GetPublicKeyRing(GetKeyIdForKeyIdHex(keyIdHex));
                    if (kr != null)
                    {
                        list.Add(kr);
                    }
                }

                return list;
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException("unexpected exception on extraction: " + ex);
            }
            catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ex)
            {
                throw new InvalidOperationException("unexpected exception: " + ex);
            }
        }

        /// <summary>
        /// Returns null when the id is in neither collection. A key held only as a secret ring
        /// yields a public ring rebuilt from its public parts.
        /// </summary>
        internal Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing GetPublicKeyRing(long keyID)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing result;
            try
            {
                if (pubCollection.GetPublicKey(keyID) != null)
                {
                    result = pubCollection.GetPublicKeyRing(keyID);
                }
                else if (secCollection.GetSecretKey(keyID) != null)
                {
                    MemoryStream newMemStream = new MemoryStream();

                    IEnumerator keys = secCollection.GetSecretKeyRing(keyID).GetSecretKeys().GetEnumerator();

                    while (keys.MoveNext())
                    {
                        Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey k = (Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey)keys.Current;
                       
                        newMemStream.Write(k.PublicKey.GetEncoded(), 0, k.PublicKey.GetEncoded().Length);
                    }

                    result = new Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing(newMemStream.ToArray());
                }
                else
                {
                    result = null;

                }
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException("unexpected exception on extraction: " + ex);
            }
            catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ex)
            {
                throw new InvalidOperationException("unexpected exception: " + ex);
            }

            return result;
        }

        #region Export Secret keys

        public byte[] GetSecretKeysWithUserId(string userId)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing pgpRing = FindSecretKeyRing(userId);
            return pgpRing.GetEncoded();
        }

        /// <summary>
        /// Same lookup order as FindPublicKeyRing, but over the secret collection only.
        /// </summary>
        internal Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing FindSecretKeyRing(string userId)
        {
            ICollection secCol = GetSecretKeyRingCollection(userId);
            if (secCol.Count >= 1)
            {
                IEnumerator iter = secCol.GetEnumerator();
                iter.MoveNext();
                return (Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing)iter.Current;
            }
            else if (regexHex.IsMatch(userId))
            {
                String keyIdHex = normalizeHexId(userId);

                return new  Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing(GetSecretKeyWithKeyId(GetKeyIdForKeyIdHex(keyIdHex)));
            }
            throw new WrongPrivateKeyException("no key found for userID: " + userId);
        }


        public byte[] GetSecretKeyWithKeyId(long keyId)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing pgpRing = FindSecretKeyRing(keyId);
            return pgpRing.GetEncoded();
        }

        internal Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing FindSecretKeyRing(long keyId)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secRing = GetSecretKeyRing(keyId);

            if (secRing == null)
            {
                throw new WrongPrivateKeyException("no key found with keyID: " + keyId);
            }
            return secRing;
        }

        private ICollection GetSecretKeyRingCollection(String userID)
        {
            IList list = BaseLib.CreateArrayList();
            IEnumerator iter = secCollection.GetKeyRings(userID, partialMatch).GetEnumerator();
            while (iter.MoveNext())
            {
                Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secRing = (Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing)iter.Current;
                list.Add(secRing);
            }

            if (list.Count == 0 && regexHex.IsMatch(userID))
            {
                String keyIdHex = normalizeHexId(userID);

                Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing kr = GetSecretKeyRing(GetKeyIdForKeyIdHex(keyIdHex));

                if (kr != null)
                {
                    list.Add(kr);
                }
            }

            return list;
        }

        /// <summary>
        /// Library lookup errors are rethrown as WrongPrivateKeyException. Callers such as
        /// ContainsPrivateKey rely on this to return false.
        /// </summary>
        private Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing GetSecretKeyRing(long keyID)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing t;
            try
            {
                t = secCollection.GetSecretKeyRing(keyID);
            }
            catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ex)
            {
                throw new Pgp.Exceptions.WrongPrivateKeyException(ex.Message, ex);
            }
            return t;
        }
        #endregion
        #region Encryption methods

        private void AddSigningSubkey(Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyRingGenerator ringGen, 
                        Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair sigKeyPair, Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair masterPair)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator gen = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator();

            // Add signature subpackets to the subkey

            gen.SetKeyFlags(false, KeyFlags.SIGN_DATA);

            // generate a signature for the signing sub key using the master key.
            // no user id will be added as the sub key will not be added to key rings
            // on its own.

            PgpSignatureGenerator sGen = null;

            sGen = new PgpSignatureGenerator(sigKeyPair.PublicKey.Algorithm, HashAlgorithmTag.Sha1);

            sGen.InitSign(PgpSignature.PrimaryKeyBinding, sigKeyPair.PrivateKey);

            ringGen.AddSubKey(sigKeyPair, gen.Generate(), null);
        }

        private void AddEncryptionSubkey(Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyRingGenerator ringGen, Org.BouncyCastle.Bcpg.OpenPgp.PgpKeyPair encKeyPair)
	    {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator subpckGen = new Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketGenerator();

		subpckGen.SetKeyFlags(false, KeyFlags.ENCRYPT_COMMS | KeyFlags.ENCRYPT_STORAGE);

		
				      ringGen.AddSubKey(encKeyPair, subpckGen.Generate(), null);

        }

		/// <summary>
        /// Loads the Key Store(PGPSecretKeys and PGPPublicKeys) from the specified stream or file(use loadFromStream or LoadFromFile)
        /// and parses it returning an array of KeyPairInformation. If there are any no valid secret keys in the stream <br/>
        /// they will be ignored. <br/>
        /// If password is not null then the method tests is set/supplied password is correct. If it is not an WrongPasswordException is thrown
        ///  </summary>
        ///  <param name="keyStream">An input stream for key storage</param> 
		 /// <param name="password">A passpharse to check secret keys against </param> 
        /// <returns>An array of KeyPairInformations</returns> 
		internal KeyPairInformation[] ImportKeyStream(Stream keyStream, string password) 
        { 
			IDictionary imports = BaseLib.CreateHashtable();
			
			// Secret rings are checked against the password while the stream is parsed. A mismatch
			// throws WrongPasswordException before anything is added to the store.
			IList lst = loadKeyStream(keyStream, password);
			
			foreach(object obj in lst) 
			{ 
				if(obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing)
				{
					Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing ring = (Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing)obj;
					KeyPairInformation  pkp = ImportPublicKey(new MemoryStream(ring.GetEncoded()));
					// Each ring is re-encoded and passed back through the single-ring import path,
					// so the same replace-and-index rules apply. The result is keyed by key id, so
					// a public and a secret ring with the same id give one entry.
					imports[pkp.KeyId] = pkp;
				}
				else if(obj is Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing) 
				{
					Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing ring = (Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing)obj;
					KeyPairInformation skp = ImportPrivateKey(new MemoryStream(ring.GetEncoded()));                    
					imports[skp.KeyId] = skp;
				}
            } 

           if (autoSave)
           {
               Save();
           }

            return BaseLib.ToArray<KeyPairInformation>(imports.Values);
        }
        
        /// <summary>
        /// Loads the Key Store(PGPSecretKeys and PGPPublicKeys) from the specified stream or file(use loadFromStream or LoadFromFile)
        /// and parses it returning an array of PGPKeyRing. If there are any no valid keys in the stream they will be ignored.
        /// It returns either a PGPPublicKeyRing or PGPSecretKeyRing in each item of the created list (most recently created keyRing is written first).
        /// It doesn't check for key password authenctication as the purpose of this method is to simply load a key collection
        /// into a PGPKeyRing list and let the user to handle it later(eg. add it to a keystore)
        ///
        /// </summary>
        /// <param name="keyFile">The name of the file containing the keys to be loaded</param>
        /// <returns>List of PGPKeyRings;  </returns>
        protected virtual IList loadKeyFile(string keyFile, string password)
        {
            IList lst = null;

            using (Stream keyIn = new FileStream(keyFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                lst = loadKeyStream(keyIn, password);
            }
            	
            return lst;
        }
		
		/// <summary>
        /// Loads the Key Store(PGPSecretKeys and PGPPublicKeys) from the specified input stream and parses it returning an array of PGPKeyRing.
        /// If there are any no valid keys in the stream they will be ignored.
		/// It returns either a PGPPublicKeyRing or PGPSecretKeyRing in each item of the created list (most recently created keyRing is written first).
		/// It doesn't check for key password authenctication as the purpose of this method is to simply load a key collection
		/// into a PGPKeyRing list and let the user to handle it later(eg. add it to a keystore)
		///
		/// </summary>
		/// <param name="keyFile">The name of the file containing the keys to be loaded</param>
		/// <returns>List of PGPKeyRings;</returns>
		private IList loadKeyStream(Stream keyStream, String password)
        {                                    
            // The incoming stream may be read up to three times: as OpenPGP, then as an X.509
            // certificate, then as a PFX. A non-seekable source is therefore copied into memory
            // first, so it can be rewound to 0 before each attempt.
            Stream tmpStream = new MemoryStream();

            if (keyStream.CanSeek)
            {
                tmpStream = keyStream;
            }
            else
            {
                BaseLib.PipeAll(keyStream, tmpStream);
            }

            tmpStream.Position = 0;
            keyStream = tmpStream;
            
            IList lst = BaseLib.CreateArrayList();                                    
	        bool mustStop = false;
           
            // GnuPG backup artefacts are stripped before armor detection. This way the decoder
            // sees only key data.
            Stream dcs = BaseLib.CleanGnuPGBackupKeys(keyStream);
	        dcs = PgpUtilities.GetDecoderStream(dcs);

            if(dcs is ArmoredInputStream)
            {
                ArmoredInputStream aStrm = (ArmoredInputStream)dcs;

                // An armored file can hold several consecutive armor blocks. Each block is parsed
                // in turn until the stream ends, or until a block reports packets it cannot
                // interpret.
                while (!aStrm.IsEndOfStream())
                {
                    IList tmpLst = loadKeysFromStream(aStrm, password, out mustStop);

                    foreach (object obj in tmpLst)
                    {
                        lst.Add(obj);
                    }

                    if (mustStop)
                    {
                        break;
                    }
                }
            }
            else 
            {
                lst = loadKeysFromStream(dcs, password, out mustStop);
            }    

            // if didn't find any keys in the "normal" PGP format then maybe they are in the X509 certificate?
            if (lst.Count == 0)
            {
                tmpStream.Position = 0;
                dcs = tmpStream;

                try
                {
                    // A certificate that parses returns its result straight away, so the PFX
                    // attempt below is skipped. A CertificateException means "not a certificate"
                    // and falls through.
                    return LoadKeysFromX509Stream(keyStream, password);
                }
                catch (CertificateException)
                {
                } //no we couldn't
            }
                
            if (lst.Count == 0) //if found no items yet.. maybe it is a PFX file?
            {
                tmpStream.Position = 0;
                dcs = tmpStream;

                try
                {
                    PgpSecretKeyRingBundle secRings = BaseLib.CreatePgpSecretKeyRingBundleFromX509(dcs, password);
                    
                    if (secRings != null) 
                    {
                        IEnumerator enumer = secRings.GetKeyRings().GetEnumerator();

                        while (enumer.MoveNext()) 
                        {
                            lst.Add((PgpSecretKeyRing)enumer.Current);
                        }
                    }
                }
                catch (IOException) {/*no we couldn't*/} 
                catch (InvalidCastException) {/*no we couldn't either*/} 
            }                      
                        
            return lst;
        }

        private IList LoadKeysFromX509Stream(Stream keyStream, string password)
        {
            IList keys = BaseLib.CreateArrayList();
            X509CertificateParser x509Parser = new X509CertificateParser();
            X509Certificate cert = x509Parser.ReadCertificate(keyStream);

            if (cert == null)
            {
                throw new CertificateException();
            }

            var keyParams = cert.GetPublicKey();

            if (keyParams is RsaKeyParameters) 
            {
                PgpPublicKey pubKey = new PgpPublicKey(PublicKeyAlgorithmTag.RsaGeneral, keyParams, cert.NotBefore);

                string primaryUserId = BaseLib.CreateAliasFromX509Name(cert.SubjectDN);

                DsaParametersGenerator dsaParametersGenerator = new DsaParametersGenerator();
                dsaParametersGenerator.Init(1024, //size
						  25,  // certanty
						  new SecureRandom());

                DsaKeyGenerationParameters dsaKeyGenerationParameters = new DsaKeyGenerationParameters(new SecureRandom(), dsaParametersGenerator.GenerateParameters());
                DsaKeyPairGenerator dsaKeyPairGenerator = new DsaKeyPairGenerator();      
                dsaKeyPairGenerator.Init(dsaKeyGenerationParameters);

                var dsaKeys = dsaKeyPairGenerator.GenerateKeyPair();

              
                PgpKeyPair dsaKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.Dsa, dsaKeys, DateTime.UtcNow);               
                PgpSignatureSubpacketGenerator gen = new PgpSignatureSubpacketGenerator();

                DateTime exp = cert.NotAfter;
                TimeSpan expTime = exp.Subtract(DateTime.Now);
                // The key expires at the certificate's NotAfter, counted in seconds from now.
                gen.SetKeyExpirationTime( false, (long)expTime.TotalSeconds);
                byte[] data = cert.GetEncoded();              
                gen.SetNotationData( false,false,"x509certificate@calvoria.com", BaseLib.UTF8GetString(data));
                gen.SetKeyFlags(
                                      false,
                                      KeyFlags.CERTIFY_OTHER);
                gen.SetPrimaryUserId(false, true);
                PgpSignatureSubpacketVector hashedPcks = gen.Generate();

                bool onLoad = true;
                // The secret ring made here is discarded. Only the public ring is returned, so the
                // password given here protects nothing that is kept.
                PgpKeyRingGenerator keyRingGen = new PgpKeyRingGenerator(
                                                       PgpSignature.DefaultCertification, dsaKeyPair,
                                                       primaryUserId,
                                                        SymmetricKeyAlgorithmTag.Cast5, "dummy password".ToCharArray(),
                                                        onLoad,
                                                       hashedPcks,
                                                       (PgpSignatureSubpacketVector)null, 
                                                        new SecureRandom());
                
                 // This private part only fills the slot required to build a ring around the
                 // certificate's RSA public key. Only the public ring is returned.
                 RsaPrivateCrtKeyParameters rsaPrivateCrtKeyParameters = new RsaPrivateCrtKeyParameters(new Org.BouncyCastle.Math.BigInteger("1"), new Org.BouncyCastle.Math.BigInteger("1"), new Org.BouncyCastle.Math.BigInteger("1"), new Org.BouncyCastle.Math.BigInteger("2"), new Org.BouncyCastle.Math.BigInteger("3"), new Org.BouncyCastle.Math.BigInteger("1"), new Org.BouncyCastle.Math.BigInteger("1"), new Org.BouncyCastle.Math.BigInteger("1"));
                 PgpKeyPair elgamalKeyPair = new PgpKeyPair(pubKey, new PgpPrivateKey(pubKey.KeyId, pubKey.PublicKeyPacket, rsaPrivateCrtKeyParameters));

                 PgpSignatureSubpacketGenerator subkeySubpacketGenerator = new PgpSignatureSubpacketGenerator();

                // Add signature subpackets to the subkey
                // free any ususual algorithm settings - the subkeys have their own capabilities
                 subkeySubpacketGenerator.SetKeyFlags(
                                    true,
                                 KeyFlags.SIGN_DATA | KeyFlags.ENCRYPT_COMMS
                                   | KeyFlags.ENCRYPT_STORAGE);

                 keyRingGen.AddSubKey(elgamalKeyPair, subkeySubpacketGenerator.Generate(),
                        null);            

                keyRingGen.GenerateSecretKeyRing();

                PgpPublicKeyRing publicKeyRing = keyRingGen.GeneratePublicKeyRing();

                keys.Add( publicKeyRing);


                return keys;
            }
            else { throw new CertificateException("No X.509 RSA key found"); }          
        }
        #endregion

        #region Event Handling and private utility methods
        /// <summary>
        /// Event handler for extending the PGPKeyStore with a PGPPublicKeyRing
        /// </summary>
        /// <param name="pubRing">The <see cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing"/> to add to the PGPKeyStore</param>
        /// <returns>A PGPKeyPairInformation</returns>
        private KeyPairInformation On_AddPublicKey(Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pubRing)
        {
            // The KeyPairInformation is keyed by the master key id. An existing entry is reused so
            // that a PrivateRing already set on it survives.
            KeyPairInformation info = (KeyPairInformation)keys[pubRing.GetPublicKey().KeyId];

            if (info == null)
            {
                info = new KeyPairInformation();
                keys.Add(pubRing.GetPublicKey().KeyId, info);
            }
            info.PublicRing = pubRing;

            foreach (Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey in pubRing.GetPublicKeys())
            {
                foreach (String s in publicKey.GetUserIds())
                {
                    if (userIds[s] == null)
                    {
                        IList tmp = BaseLib.CreateArrayList();
                        tmp.Add(publicKey.KeyId);

                        userIds.Add(s, tmp);
                    }
                    else
                    {
                        IList lt = (IList)userIds[s];

                        if (!lt.Contains(publicKey.KeyId))
                        {
                            lt.Add(publicKey.KeyId);
                        }
                    }
                }

                String keyIdHex = KeyPairInformation.KeyIdToHex(publicKey.KeyId);

                if (keyHexIds[keyIdHex] == null)
                {
                    IList tmp = BaseLib.CreateArrayList();
                    tmp.Add(publicKey.KeyId);

                    keyHexIds.Add(keyIdHex, tmp);
                }
                else
                {
                    IList lt = (IList)keyHexIds[keyIdHex];

                    if (!lt.Contains(publicKey.KeyId))
                    {
                        lt.Add(publicKey.KeyId);
                    }
                }
            }

            return info;
        }
        /// <summary>
        /// Event hanler for removing a PGPPublicKey from the keystore. This is somewhat ecomplecated as a PGPPublic key can have multiple ID's and key ID's
        /// Each has to be checked to make sure there is no case where there is more that one key with the same id etc. Since we're using a bundle, in almost all cases
        /// there will be just one id. 
        /// </summary>
        /// <param name="key">The <see cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey"/> to remove from the store.</param>        
        private void On_RemovePublicKey(Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey key) 
        {
            foreach (String s in key.GetUserIds())
            {
                IList tmp = (IList)userIds[s];

                if (tmp != null)
                {
                    for (int i = 0; i < tmp.Count; i++)
                    {
                        if ((long)tmp[i] == key.KeyId)
                        {
                            tmp.RemoveAt(i);
                            // Stepping back after RemoveAt keeps the index on the element that
                            // moved into the freed slot.
                            i--;
                        }

                        if (tmp.Count == 0)
                        {
                            userIds.Remove(s);
                        }
                    }
                }
            }


            String keyIdHex = KeyPairInformation.KeyIdToHex(key.KeyId);

            IList tmpKeyHexIds = (IList)keyHexIds[keyIdHex];

            if (tmpKeyHexIds != null)
            {
                for (int i = 0; i < tmpKeyHexIds.Count; i++)
                {
                    if ((long)tmpKeyHexIds[i] == key.KeyId)
                    {
                        tmpKeyHexIds.RemoveAt(i);
                        i--;
                    }

                    if (tmpKeyHexIds.Count == 0)
                    {
                        keyHexIds.Remove(keyIdHex);
                    }
                }
            }
        }

        /// <summary>
        /// Event handler for removing a PGPPublicKeyRing from the keystore. This is somewhat ecomplecated as a PGPPublic key can have multiple ID's and key ID's
        /// Each has to be checked to make sure there is no case where there is more that one key with the same id etc. Since we're using a bundle, in almost all cases
        /// there will be just one id. 
        /// </summary>
        /// <param name="key">The <see cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey"/> to remove from the store.</param>    
        private void On_RemovePublicRing(Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pubRing)
        {
            keys.Remove(pubRing.GetPublicKey().KeyId);

           foreach (Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey publicKey in pubRing.GetPublicKeys())
           {
                On_RemovePublicKey(publicKey);
            } 
        }

        /// <summary>
        /// Intenal event handler for removing an secret key ring from the keystore. This is neccesary as a keypair has to be 
        /// removed when removing any secret key.
        /// </summary>
        /// <param name="key">PGPSecretKeyRing to be removed from the key store</param>
        private void On_RemoveSecretRing(Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secRing)
        {         
            // Secret keys whose ids are no longer in the public collection had their index entries
            // only through this secret ring, so those entries are dropped. When all remain public,
            // only the private half is detached from the cached entry.
            bool hadSecretOnlyKeys = false;

            foreach (Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey sk in secRing.GetSecretKeys())
            {
                if (!pubCollection.Contains(sk.KeyId)) //First one will not contain the id - it will be a regular delete, other ones will.
                {
                    hadSecretOnlyKeys = true;
                    On_RemovePublicKey(sk.PublicKey);
                }
            }

            //Remove the KeyPairInformation if that's really a regular delete, otherwise just remove the PGPSCretKeyRing
            if (hadSecretOnlyKeys)
            {
                keys.Remove(secRing.GetPublicKey().KeyId);
            }
            else
            {
                KeyPairInformation kp = (KeyPairInformation)keys[secRing.GetPublicKey().KeyId];
                kp.PrivateRing = null;
            }
        }

        /// <summary>
        /// Internal event handler for loading the keys
        /// </summary>
        /// Should be called internally only!
        internal void On_LoadKeys()
        {
            keys.Clear();
            keyHexIds.Clear();
			userIds.Clear();	

            foreach (Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pubRing in pubCollection.GetKeyRings())
            {
                On_AddPublicKey(pubRing);
            }

            foreach (Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secRing in secCollection.GetKeyRings())
            {
                KeyPairInformation newKp = null;

                // A secret ring with no public ring gets one built from its secret keys' public
                // parts, so every secret ring has a KeyPairInformation.
                if (!keys.Contains(secRing.GetPublicKey().KeyId) )//Something wrong with our pub collection                
                {
                    IList secRingPublicKeys = BaseLib.CreateArrayList();

                    foreach (Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey k in secRing.GetSecretKeys()) 
                    {
                        if (k.PublicKey != null)
                        {
                            secRingPublicKeys.Add(k.PublicKey);
                        }
                    }
                    
                    MemoryStream newMemStream = new MemoryStream();

                    foreach (Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey pk in secRingPublicKeys)
                    {
                        try
                        {
                            pk.Encode(newMemStream);
                        }
                        catch (IOException ex)
                        {
                            throw new PGPException(ex.Message, ex);
                        }
                    }

                    Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing pubRingToAdd = null;

                    try
                    {
                        pubRingToAdd = new Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKeyRing(newMemStream.ToArray());
                    }
                    catch (IOException ex)
                    {
                        throw new PGPException(ex.Message, ex);
                    }

                    newKp = new KeyPairInformation();
                    newKp.PublicRing = pubRingToAdd;

                    keys.Add(secRing.GetPublicKey().KeyId, newKp);
                    On_AddPublicKey(pubRingToAdd);
                }
                else 
                {
                    newKp = (KeyPairInformation)keys[secRing.GetPublicKey().KeyId];
                }

                newKp.PrivateRing = secRing;
            }
        }

        /// <summary>
        /// Collects public and secret rings in stream order. PgpExperimental packets are skipped,
        /// and any other object type throws.
        /// </summary>
        internal IList loadKeysFromStream(Stream inStream, string password, out bool mustStop)
        {  
            mustStop = false;
            
            IList lst = BaseLib.CreateArrayList();

            try
            {
                PgpObjectFactory2 objFact = new PgpObjectFactory2(inStream);
                objFact.LoadingKey = true;

                object curKeyRing = objFact.NextPgpObject();
                while (curKeyRing != null)
                {
                    if (curKeyRing is PgpPublicKeyRing)
                    {
                        PgpPublicKeyRing pubRing = (PgpPublicKeyRing)curKeyRing;

                        lst.Add(pubRing);      
                    }
                    else if (curKeyRing is PgpSecretKeyRing)
                    {
                        PgpSecretKeyRing secRing = (PgpSecretKeyRing)curKeyRing;
                       
                        // A null password skips verification. Any non-null password, including an
                        // empty one, must unlock at least one key of the ring.
                        if ((password == null) || (IsKeyPasswordConfirmed(secRing, password.ToCharArray())))
                        {
                            lst.Add(secRing);
                        }
                        else
                        {
                            throw new CalvoRia.Pgp.Exceptions.WrongPasswordException("Secret key password is incorrect.");
                        }
                    }
                    else if (curKeyRing is PgpExperimental)
                    {
                        /* Not used for anything now */
                    }
                    else
                    {
                       throw new PgpException("Unexpected object found in stream: " + curKeyRing.GetType().FullName);
                    }

                    curKeyRing = objFact.NextPgpObject();
                }
            }
            catch (UnknownKeyPacketsException)
            {
                mustStop = true;
            }

            return lst;
        }


        internal KeyPairInformation[] parseAndImportKeyStream(Stream inStream, string password, out bool mustStop)
        {
            mustStop = false;

            IList lst = BaseLib.CreateArrayList();

            PgpObjectFactory2 objFact = new PgpObjectFactory2(inStream);
            objFact.LoadingKey = true;

            try 
            {
                Object curKeyRing = objFact.NextPgpObject(); 
                while (curKeyRing != null) 
                { 
                    if (curKeyRing is PgpPublicKeyRing) 
                    { 
                        PgpPublicKeyRing pubRing = (PgpPublicKeyRing)curKeyRing; 

                        if (pubCollection.Contains(pubRing.GetPublicKey().KeyId)) 
                        { 
                            pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pubRing); 
                        } 

                        pubCollection = PgpPublicKeyRingBundle.AddPublicKeyRing(pubCollection, pubRing); 
                        On_AddPublicKey(pubRing); 

                        KeyPairInformation kp = new KeyPairInformation();

                        if (keys.Contains(pubRing.GetPublicKey().KeyId))
                        {
                            kp = (KeyPairInformation)keys[pubRing.GetPublicKey().KeyId];
                            kp.PublicRing = pubRing;
                        }
                        else
                        {
                            kp.PublicRing = pubRing;
                            keys.Add(pubRing.GetPublicKey().KeyId, kp);
                        }

                        lst.Add(kp);
                    }
                    else if (curKeyRing is PgpSecretKeyRing) 
                    {
                        PgpSecretKeyRing secRing = (PgpSecretKeyRing)curKeyRing;
                        
                        if ((password == null) || (IsKeyPasswordConfirmed(secRing, password.ToCharArray())))
                        {
                            if (secCollection.Contains(secRing.GetPublicKey().KeyId))
                            {
                                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secRing);
                            }

                            secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secRing);

                            PgpPublicKeyRing pubRing = new PgpPublicKeyRing(secRing.GetPublicKey().GetEncoded());

                            if (!pubCollection.Contains(secRing.GetPublicKey().KeyId))
                            {
                                pubCollection = PgpPublicKeyRingBundle.AddPublicKeyRing(pubCollection, pubRing);
                                On_AddPublicKey(pubRing);
                            }

                            KeyPairInformation kp = (KeyPairInformation)keys[secRing.GetPublicKey().KeyId];
                            if (kp == null)
                            {
                                kp = new KeyPairInformation();
                                kp.PublicRing = pubRing;
                                keys.Add(secRing.GetPublicKey().KeyId, kp);
                            }

                            kp.PrivateRing = secRing;

                            lst.Add(kp);
                        }
                        else
                        {
                            throw new CalvoRia.Pgp.Exceptions.WrongPasswordException("Secret key password is incorrect.");
                        }
                    }
                    else if (curKeyRing is PgpExperimental) 
                    {
					/* Not used for anything now */
                    } 
                    else 
                    {
                        throw new PgpException("Unexpected object found in stream: " + curKeyRing.GetType().FullName);
                    }

                    curKeyRing = objFact.NextPgpObject();
                }
            }
            catch (UnknownKeyPacketsException) 
            { 
                mustStop = true;
            }

            return BaseLib.ToArray<KeyPairInformation>(lst);
        }

        /// <summary>
        /// Returns true as soon as one secret key in the ring decrypts with the password. A ring
        /// with no secret keys, or where every extraction throws, returns false.
        /// </summary>
        internal bool IsKeyPasswordConfirmed(Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKeyRing secRing, char[] keyPass) 
        { 
            int checked_keys = 0;

            foreach (Org.BouncyCastle.Bcpg.OpenPgp.PgpSecretKey key in secRing.GetSecretKeys())
            {
                try
                {
                    key.ExtractPrivateKey(keyPass);
                    
                    checked_keys++;

                    break;
                }
                catch (Exception) { }
            }

            if (checked_keys == 0)
            {
                return false;
            }            

            return true;
        }

        private static void GenerateKeyPairException(string argumentName, string argumentValue, string possibleValues)
        {
            throw new System.ArgumentException("Wrong value for parameter " + argumentName 
                + ": " + argumentValue + ". Must be one of " + possibleValues);
        }

        /// <summary>
        /// Reads the literal packet's whole payload into memory.
        /// </summary>
        internal byte[] ReadCollection(Org.BouncyCastle.Bcpg.OpenPgp.PgpLiteralData ld)
        {
            return Org.BouncyCastle.Utilities.IO.Streams.ReadAll(ld.GetInputStream());
        }

        /// <summary>
        /// Wraps one encoded collection in a binary literal packet of exactly encoding.Length
        /// bytes. Closing the literal stream finishes the packet without closing cOut.
        /// </summary>
        internal void WriteCollection(Stream cOut, String name, DateTime date, byte[] encoding)
        {
            Org.BouncyCastle.Bcpg.OpenPgp.PgpLiteralDataGenerator ldGen = new Org.BouncyCastle.Bcpg.OpenPgp.PgpLiteralDataGenerator();

            Stream _out = ldGen.Open(cOut, PgpLiteralData.Binary, name, encoding.Length, date);

            _out.Write(encoding, 0, encoding.Length);

            _out.Close();
        }

        /// <summary>
        /// Strips an optional 0x prefix, in either case, and upper-cases the rest: "0xab12cd34"
        /// -&gt; "AB12CD34". This matches the keys stored in keyHexIds.
        /// </summary>
        private String normalizeHexId(String hexId)
        {
            String tmpUserId;

            if (!hexId.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
            {
                tmpUserId = hexId;
            }
            else
            {
                tmpUserId = hexId.Substring(2);
            }

            return tmpUserId.ToUpper();
        }

        #endregion
        #endregion
        #endregion
    }

}

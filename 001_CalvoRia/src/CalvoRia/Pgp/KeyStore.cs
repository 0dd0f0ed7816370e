using System;
using System.Collections;
using System.IO;
using CalvoRia.BC;
using CalvoRia.BC.Cipher;
using CalvoRia.Util;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.BC.Cipher.Math;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.X509;
using BigInteger = CalvoRia.BC.Cipher.Math.BigInteger;
using BigIntegerNet = Org.BouncyCastle.Math.BigInteger;

namespace CalvoRia.Pgp
{
    [Serializable]
    public class KeyStore
    {

        public const string ELGAMAL = "ELGAMAL";
        public const string DSA = "DSA";
        public const string RSA = "RSA";

        public const string EC = "EC";
        private string keystoreFileName = string.Empty;
        private string keystorePassword = string.Empty;
        private bool autoSave = true;
        private bool backupOnSave = true;
        private bool inMemory;

        private DateTime pubModifiedDate, secModifiedDate;
        private bool pgp6Compatible = false;
        internal IDictionary keys = BaseLib.CreateHashtable();
        internal PgpPublicKeyRingBundle pubCollection = new PgpPublicKeyRingBundle(BaseLib.CreateArrayList());
        internal PgpSecretKeyRingBundle secCollection = new PgpSecretKeyRingBundle(BaseLib.CreateArrayList());
        private bool partialMatch = true;
        /// <summary>
        /// Matches a 7 or 8 digit hex key id, with an optional lowercase "0x" prefix. For example,
        /// "0xAB12CD34" and "ab12cd3" match, but "0XAB12CD34" does not.
        /// </summary>
        private System.Text.RegularExpressions.Regex regexHex = new System.Text.RegularExpressions.Regex("^(0x)?[A-Fa-f0-9]{7,8}$");


        private IDictionary userIds = BaseLib.CreateHashtable();

        private IDictionary keyHexIds = BaseLib.CreateHashtable();
        public event SaveHandler OnSave;

        public delegate void SaveHandler(KeyStore store, EventArgs e);

        #region Static methods

        public static KeyStore OpenInMemory()
        {

            KeyStore store = new KeyStore();
            return store;
        }

        public static KeyStore OpenFile(string keystoreFile, string keystorePassword)
        {

            KeyStore store = new KeyStore(keystoreFile, keystorePassword);
            return store;
        }

        #endregion

        #region Constructors

        public KeyStore()
        {
            inMemory = true;
        }

        public KeyStore(string keystoreFileName, string keystorePassword)
        {
            FileInfo file = new FileInfo(keystoreFileName);
            this.keystoreFileName = file.FullName;
            // A null password is stored as empty, so saving and loading never call ToCharArray on
            // null.
            if (keystorePassword == null)
            {
                keystorePassword = string.Empty;
            }
            this.keystorePassword = keystorePassword;
            // A missing or empty file starts an empty store. Nothing is written until the first
            // save.
            if (!file.Exists || file.Length == 0)
            {
                pubModifiedDate = secModifiedDate = DateTime.Now;
            }
            else
            {
                using (Stream input = System.IO.File.OpenRead(keystoreFileName))
                {
                    LoadFromStreamInternal(input, keystorePassword);
                    // The lookup tables are filled only after both bundles have loaded.
                    On_LoadKeys();
                }
            }
        }

        /// <summary>
        /// This method purges all keys (all public keys and all secret keys in the Key Store)
        /// 
        /// The method is equivalent to GnuPG --delete-secret-keys --delete-keys methods.
        /// After the method is executed no keys are present in the Key Store.
        /// 
        /// </summary>
        public void Purge()
        {
            keyHexIds.Clear();
            keys.Clear();
            pubCollection = new PgpPublicKeyRingBundle(BaseLib.CreateArrayList());
            secCollection = new PgpSecretKeyRingBundle(BaseLib.CreateArrayList());
            userIds.Clear();


            if (autoSave)
            {
                Save();
            }
        }

        #endregion

        public KeyPairInformation[] GetKeys()
        {

            IList keysColl = BaseLib.CreateArrayList(keys.Values);
            return BaseLib.ToArray<KeyPairInformation>(keysColl);
        }

        #region Properties

        /// <summary>
        /// Generate (rw) or not (ro) PGP 5.0 and earlier format keys. Turn this option off if you experience problems with the generated keys.
        /// </summary>
        private bool GeneratePgp6CompatibleKeys
        {
            get { return pgp6Compatible; }
            set { pgp6Compatible = value; }
        }

        public bool IsInMemory
        {
            get { return inMemory; }
        }

        public string FileName
        {
            get { return keystoreFileName; }
        }

        public string Password
        {
            get { return keystorePassword; }
        }

        public bool AutoSave
        {
            get { return autoSave; }
            set
            {
                autoSave = value;
            }
        }

        public bool BackupOnSave
        {
            get
            {
                return backupOnSave;
            }
            set
            {
                backupOnSave = value;
            }
        }

        public bool PartialMatchUserIds
        {
            get { return partialMatch; }
            set { partialMatch = value; }
        }
        #endregion



        #region Methods

        private void LoadSecretKeysData(byte[] keysBytes)
        {
            secCollection = new PgpSecretKeyRingBundle(keysBytes);
        }

        private void LoadPublicKeysData(byte[] keysBytes)
        {
            pubCollection = new PgpPublicKeyRingBundle(keysBytes);
        }


        /// <summary>
        /// Gets all User ids in the current key store.
        /// There could be many keys bound to one User Id.
        /// </summary>
        public string[] UserIds
        {
            get
            {
                IList userIdsColl = BaseLib.CreateArrayList(userIds.Keys);
                return BaseLib.ToArray<string>(userIdsColl);
            }
        }

        /// <summary>
        /// Gets all HEX key ids of the keys stored in the current key store.
        /// </summary>
        public string[] HexKeyIds
        {
            get
            {
                IList hexKeyIds = BaseLib.CreateArrayList(keyHexIds.Keys);
                return BaseLib.ToArray<string>(hexKeyIds);
            }
        }
        #endregion

        /// <summary>
        /// Gets the key id of the first key bound to a User Id
        /// </summary>
        /// <param name="userId">the user id</param>
        /// <returns></returns>
        public long GetKeyIdForUserId(string userId)
        {
            // There may be several keys for a user id. The one indexed first is returned. -1 means
            // none.
            if (userIds[userId] != null)
            {
                IList users = (IList)userIds[userId];
                return (long)users[0];
            }

            return -1;
        }

        public long GetKeyIdForKeyIdHex(string keyIdHex)
        {
            if (keyHexIds[keyIdHex] != null)
            {
                IList keyIds = (IList)keyHexIds[keyIdHex];
                return (long)keyIds[0];
            }
            return -1;
        }
        #region Key Extraction

        public byte[] GetSecretKeysData()
        {
            return secCollection.GetEncoded();
        }

        public byte[] GetPublicKeysData()
        {
            return pubCollection.GetEncoded();
        }

        /// <summary>
        /// Exports the public key of the key pair to byte array
        /// </summary>
        /// <param name="userId">User Id bound to the key pair</param>
        /// <returns>byte array containing the exported key</returns>
        public byte[] GetPublicKeysWithUserId(string userId)
        {
            ICollection pubRings = GetPublicKeyRingCollection(userId);
            // Falls back to a hex key id only when no user id matched.
            if (pubRings.Count == 0 && regexHex.IsMatch(userId))
            {
                string hex = normalizeHexId(userId);
                return GetPublicKeyWithKeyId(GetKeyIdForKeyIdHex(hex));
            }

            PgpPublicKeyRingBundle pub = new PgpPublicKeyRingBundle(pubRings);


            return pub.GetEncoded();
        }

        /// <summary>
        /// Exports the public key to byte array
        /// </summary>
        /// <param name="keyId">Id of the key</param>
        /// <returns>byte array containing the exported key</returns>
        public byte[] GetPublicKeyWithKeyId(long keyId)
        {
            PgpPublicKeyRing pub = FindPublicKeyRing(keyId);


            return pub.GetEncoded();
        }

        #endregion

        #region Import and Export of keys

        /// <summary>
        /// Imports the specified public key file. Use this method when you need to import single public key. 
        /// For a complete keychain you can use the ImportKeyRing methods.
        /// </summary>
        /// <param name="publicKeyFile">file containing the key</param>
        /// <returns>KeyPairInformation object containing information about the imported key.</returns>
        /// <exception cref="WrongPublicKeyException">when the supplied source does not contain any public key.</exception>
        public KeyPairInformation ImportPublicKey(FileInfo publicKeyFile)
        {
            if (publicKeyFile == null)
                throw new ArgumentNullException("publicKeyFile");

            return ImportPublicKey(publicKeyFile.FullName);
        }

        /// <summary>
        /// Imports the specified public key file. Use this method when you need to import single public key. 
        /// For a complete keychain you can use the ImportKeyRing methods.
        /// </summary>
        /// <param name="publicKeyFileName">the path to the file containing the key</param>
        /// <returns>KeyPairInformation object containing information about the imported key.</returns>
        /// <exception cref="WrongPublicKeyException">when the supplied source does not contain any public key.</exception>
        public KeyPairInformation ImportPublicKey(string publicKeyFileName)
        {
            using (Stream inFile = System.IO.File.OpenRead(publicKeyFileName))
            {
                return ImportPublicKey(inFile);
            }
        }

        /// <summary>
        /// Imports the specified private key file. Use this method when you need to import single private key. 
        /// For a complete keychain you can use the ImportKeyRing methods.
        /// </summary>
        /// <exception cref="WrongPrivateKeyException">when the supplied source does not contain any secret key.</exception>
        public KeyPairInformation ImportPrivateKey(string privateKeyFileName)
        {
            return ImportPrivateKey(privateKeyFileName, null);
        }

        /// <summary>
        /// Imports the specified public key file. Use this method when you need to import single public key. 
        /// For a complete keychain you can use the ImportKeyRing methods.
        /// </summary>
        /// <param name="privateKeyFile">file containing the key</param>
        /// <returns>KeyPairInformation object containing information about the imported key.</returns>
        /// <exception cref="WrongPrivateKeyException">when the supplied source does not contain any secret key.</exception>
        public KeyPairInformation ImportPrivateKey(FileInfo privateKeyFile)
        {
            if (privateKeyFile == null)
                throw new ArgumentNullException("privateKeyFile");

            return ImportPrivateKey(privateKeyFile.FullName, null);
        }

        /// <summary>
        /// Imports the specified public key file. Use this method when you need to import single public key. 
        /// For a complete keychain you can use the ImportKeyRing methods.
        /// </summary>
        /// <exception cref="WrongPrivateKeyException">when the supplied source does not contain any secret key.</exception>
        public KeyPairInformation ImportPrivateKey(string privateKeyFileName, string password)
        {
            using (Stream file = System.IO.File.OpenRead(privateKeyFileName))
            {
                return ImportPrivateKey(file, password);
            }
        }

        #region PublicKey

        /// <summary>
        /// Imports a PGP public key file into the key store. Use this method when you need to import single public key. 
        /// For a complete keychain you can use the ImportKeyRing methods.
        /// </summary>
        /// <param name="publicKeyStream">the stream reader of the PGP key file to import.</param>
        /// <returns></returns>
        /// <exception cref="WrongPublicKeyException">when the supplied input source does not contain any public key.</exception>
        public KeyPairInformation ImportPublicKey(Stream publicKeyStream)
        {
            IList keys = loadKeyStream(publicKeyStream, null);
            KeyPairInformation importedInfo = null;
            bool foundKey = false;
            for (int i = 0; i < keys.Count; i++)
            {
                object key = keys[i];

                if (key is PgpPublicKeyRing)
                {
                    // it seems we found a public key, let's store it and skip the rest of the file
                    foundKey = true;

                    PgpPublicKeyRing pubRing = (PgpPublicKeyRing)key;

                    // delete old keyring from keystore

                    try
                    {
                        // An existing ring with the same key id is replaced, not merged, so
                        // certifications present only in the old ring are lost. Errors during
                        // removal are ignored.
                        if (pubCollection.Contains(pubRing.GetPublicKey().KeyId))
                        {
                            pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pubRing);
                        }
                    }
                    catch (PgpException ignore)
                    {
                    }

                    pubCollection = PgpPublicKeyRingBundle.AddPublicKeyRing(
                        pubCollection, pubRing);

                    importedInfo = On_AddPublicKey(pubRing);
                    // Only the first public ring in the source is imported. The rest of the data
                    // is ignored.
                    break;
                }
            }
            if (!foundKey)
            {
                throw new WrongPublicKeyException("No public key was found in the supplied source.");
            }

            if (autoSave)
            {
                Save();
            }
            return importedInfo;
        }


        /// <summary>
        /// Imports a PGP private key file into the key store. Use this method when you need to import single private key. 
        /// For a complete keychain you can use the ImportKeyRing methods.
        /// </summary>
        /// <exception cref="WrongPrivateKeyException">when the supplied source does not contain any secret key.</exception>
        public KeyPairInformation ImportPrivateKey(Stream privateKeyStream)
        {
            return ImportPrivateKey(privateKeyStream, null);
        }

        /// <summary>
        /// Imports a PGP private key file into the key store. Use this method when you need to import single private key. 
        /// For a complete keychain you can use the ImportKeyRing methods.
        /// </summary>
        /// <param name="privateKeyStream">the reader of the PGP key file to import.</param>
        /// <param name="password">the password used to verify the private key is correct</param>
        /// <returns></returns>
        /// <exception cref="WrongPrivateKeyException">when the supplied input source does not contain any secret key.</exception>
        public KeyPairInformation ImportPrivateKey(Stream privateKeyStream, string password)
        {
            IList keys = loadKeyStream(privateKeyStream, password);

            KeyPairInformation importedInfo = null;
            bool foundKey = false;
            for (int i = 0; i < keys.Count; i++)
            {
                object key = keys[i];
                if (key is PgpSecretKeyRing)
                {
                    // it seems we found a secret key, let's store it and skip the rest of the file
                    foundKey = true;
                    PgpSecretKeyRing secRing = (PgpSecretKeyRing)key;

                    // A null password imports without checking. A wrong password throws and
                    // imports nothing.
                    if (password == null || IsKeyPasswordConfirmed(secRing, password.ToCharArray()))
                    {

                        // delete old keyring from keystore

                        try
                        {
                            if (secCollection.Contains(secRing.GetPublicKey().KeyId))
                            {
                                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secRing);
                            }
                        }
                        catch (PgpException ignore)
                        {
                        }

                        secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(
                            secCollection, secRing);

                        // Create an equivalent public key ring out of the secret key ring :)

                        MemoryStream bOut = new MemoryStream(1024 * 1024);
                        // A public ring is built from the public halves of the secret keys. It is
                        // added only when the store has no public ring for this key id yet.
                        foreach (PgpSecretKey sk in secRing.GetSecretKeys())
                        {
                            PgpPublicKey pk = sk.PublicKey;
                            if (pk != null)
                            {
                                byte[] b = pk.GetEncoded();

                                bOut.Write(b, 0, b.Length);
                            }
                        }

                        PgpPublicKeyRing pubRing;
                        pubRing = new PgpPublicKeyRing(bOut.ToArray());

                        // add the public key ring if it is not in the keystore yet

                        try
                        {
                            if (!pubCollection.Contains(secRing.GetPublicKey().KeyId))
                            {
                                pubCollection
                                    = PgpPublicKeyRingBundle.AddPublicKeyRing(pubCollection, pubRing);
                                On_AddPublicKey(pubRing);
                            }
                        }
                        catch (PgpException ignore)
                        {
                        }


                        long keyid = secRing.GetPublicKey().KeyId;

                        importedInfo = (KeyPairInformation)this.keys[keyid];

                        if (importedInfo == null)
                        {
                            importedInfo = new KeyPairInformation();
                            importedInfo.PublicRing = pubRing;
                            this.keys.Add(keyid, importedInfo);
                        }
                        importedInfo.PrivateRing = secRing;

                        // Only the first secret ring in the source is imported.
                        break;
                    }
                    else
                    {
                        throw new WrongPasswordException("The specified secret key password is incorrect!");
                    }
                }
            }

            if (!foundKey)
            {
                throw new WrongPrivateKeyException("No private key was found in the supplied source");
            }

            if (autoSave)
            {
                Save();
            }
            return importedInfo;
        }
        #endregion

        #region KeyRing

        /// <summary>
        /// Imports the PGP keyring from the specified file. The keyring contains both public and private keys. 
        /// If you need to import single key you can use the ImportPrivateKey or ImportPublicKey methods.
        /// </summary>
        /// <param name="keyRingFile">The key ring file to import.</param>
        /// <returns></returns>
        /// <exception cref="WrongPrivateKeyException">when the supplied source does not contain any valid keys.</exception>
        public KeyPairInformation[] ImportKeyRing(FileInfo keyRingFile)
        {
            using(Stream file = keyRingFile.OpenRead())
            {
                return ImportKeyStream(file, null);
            }
        }

        /// <summary>
        ///  Imports the PGP keyring from the specified file. The keyring contains both public and private keys.
        ///  If you need to import single key you can use the ImportPrivateKey or ImportPublicKey methods.
        /// </summary>
        /// <param name="keyRingFileName">The path to the key ring file</param>
        /// <returns></returns>
        /// <exception cref="WrongPrivateKeyException">when the supplied source does not contain any valid keys.</exception>
        public KeyPairInformation[] ImportKeyRing(string keyRingFileName)
        {
            using (Stream inFile = System.IO.File.OpenRead(keyRingFileName))
            {
                return ImportKeyStream(inFile, null);
            }
        }

        /// <summary>
        /// Imports the PGP keyring from the specified stream. The key ring contains both public and private keys.
        /// If you need to import single key you can use the ImportPrivateKey or ImportPublicKey methods.
        /// </summary>
        /// <param name="keyRingStream">The reader from which to load the key ring</param>
        /// <returns>An array of KeyPairInformation objects contained in the ring</returns>
        /// <exception cref="WrongPrivateKeyException">when the supplied source does not contain any valid keys.</exception>
        public KeyPairInformation[] ImportKeyRing(Stream keyRingStream)
        {
            return ImportKeyStream(keyRingStream, null);
        }

        /// <summary>
        /// Imports the content of another Key Store into the current key store
        /// </summary>
        /// <param name="keyStore"></param>
        /// <returns>An array of KeyPairInformation objects contained in the Key Store</returns>
        /// <exception cref="WrongPrivateKeyException">when the supplied KeyStore does not contain any keys</exception>
        public KeyPairInformation[] ImportKeyStore(KeyStore keyStore)
        {
            Stream pub = new MemoryStream(keyStore.pubCollection.GetEncoded());
            Stream sec = new MemoryStream(keyStore.secCollection.GetEncoded());
            KeyPairInformation[] pubImported = ImportKeyRing(pub);
            KeyPairInformation[] secImported = ImportKeyRing(sec);

            // Public and secret results with the same key id are merged into one entry. Secret
            // rings with no public match are added at the end.
            IList mappedList = BaseLib.CreateArrayList(pubImported.Length + secImported.Length);
            bool[] hasSec = new bool[secImported.Length];
            for (int i = 0; i < pubImported.Length; i++)
            {
                var pubInfo = pubImported[i];
                for (int j = 0; j < secImported.Length; j++)
                {
                    var secInfo = secImported[j];
                    if (pubInfo.KeyId == secInfo.KeyId)
                    {
                        hasSec[j] = true;
                        pubInfo.PrivateRing = secInfo.PrivateRing;
                        break;
                    }
                }
                mappedList.Add(pubInfo);
            }
            for (int i = 0; i < hasSec.Length; i++)
            {
                bool b = hasSec[i];
                if (!b)
                {
                    mappedList.Add(secImported[i]);
                }
            }
            return BaseLib.ToArray<KeyPairInformation>(mappedList);
        }

        #endregion
        #endregion

        #region Exporting of Key Rings, Private Keys and Public Keys

        /// <summary>
        /// Exports the public keys bound to the user id into ASCII armored format
        /// </summary>
        /// <param name="userId">User Id bound to the key</param>
        /// <returns>The public key data</returns>
        /// <exception cref="WrongPublicKeyException">When no key matching the user id is found in the keystore</exception>
        public string ExportPublicKeyAsString(string userId)
        {
            using (MemoryStream bOut = new MemoryStream())
            {
                PgpPublicKeyRing pubRing = FindPublicKeyRing(userId);

                using (Stream armoredOut = new ArmoredOutputStream(bOut))
                {
                    pubRing.Encode(armoredOut);
                }

                return BaseLib.AsciiGetString(bOut);
            }
        }

        /// <summary>
        /// Exports the public keys bound to the user id into ASCII armored format
        /// </summary>
        /// <param name="keyId">Id of the key pair</param>
        /// <returns>The public key data</returns>
        /// <exception cref="WrongPublicKeyException">When no key with the specified Id is found in the keystore</exception>
        public string ExportPublicKeyAsString(long keyId)
        {
            using (MemoryStream bOut = new MemoryStream())
            {
                PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);

                using (Stream armoredOut = new ArmoredOutputStream(bOut))
                {
                    pubRing.Encode(armoredOut);
                }

                return BaseLib.AsciiGetString(bOut);
            }
        }

        /// <summary>
        /// Exports the public key bound to the specified user id into the specified output stream.
        /// If no keys are bound to the user id, WrongPublicKeyException method is thrown. 
        /// </summary>
        /// <param name="outStream">The stream to export the key to (ex. existing FileStream)</param>
        /// <param name="userId">The user id bound to the key</param>
        /// <param name="asciiArmored">Export in binary or ASCII armored format. ASCII armored is text format, readable by all mail readers.</param>
        public virtual void ExportPublicKey(Stream outStream, string userId, bool asciiArmored)
        {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(userId);
            ExportPublicKeyRing(pubRing, outStream, asciiArmored);
        }


        /// <summary>
        /// Exports the public key bound to the specified user id into the specified file.
        /// If no keys are bound to the user id, WrongPublicKeyException method is thrown. 
        /// </summary>
        /// <param name="fileName">The name of the file to create and export the key to</param>
        /// <param name="userId">The user id bound to the key</param>
        /// <param name="asciiArmored">Export in binary or ASCII armored format. ASCII armored is text format, readable by all mail readers.</param>
        public virtual void ExportPublicKey(string fileName, string userId, bool asciiArmored)
        {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(userId);

            ExportPublicKeyRing(pubRing, fileName, asciiArmored);
        }

        /// <summary>
        /// Exports the public key with the specified keyId into the specified file.
        /// If there is no key with the specified keyId WrongPublicKeyException method is thrown. (check ContainsKey first if not sure)
        /// </summary>
        /// <param name="fileName">The name of the file to create and export the key to</param>
        /// <param name="keyId">The Id of the key, that you can get from the KeyPairInformation object returned after generating a new key.</param>
        /// <param name="asciiArmored">Export in binary or ASCII armored format. ASCII armored is text format, readable by all mail readers.</param>
        public virtual void ExportPublicKey(string fileName, long keyId, bool asciiArmored)
        {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);

            ExportPublicKeyRing(pubRing, fileName, asciiArmored);
        }


        /// <summary>
        /// Exports the public key bound to the specified user id into output stream.
        /// If no keys are bound to the user id, WrongPublicKeyException method is thrown. 
        /// </summary>
        /// <param name="userId">The user id bound to the key</param>        
        /// <returns>A memory stream containing the exported public key</returns>
        public Stream ExportPublicKeyStream(string userId)
        {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(userId);

            return new MemoryStream(pubRing.GetEncoded());
        }

        /// <summary>
        /// Exports the public key bound to the specified user id into a byte array.
        /// If no keys are bound to the user id, WrongPublicKeyException method is thrown. 
        /// </summary>
        /// <param name="keyId">The id of the key to export</param>
        /// <returns>A stream containing the exported public key</returns>
        public Stream ExportPublicKeyStream(long keyId)
        {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);

            return new MemoryStream(pubRing.GetEncoded());
        }

        #region Public keys

        /// <summary>
        /// Exports a private key to a file or stream
        /// </summary>
        /// <param name="secRing">the private key to export</param>
        /// <param name="out">the output stream to export to</param>
        /// <param name="asciiArmored">toggle exporting of ASCII Armored format output</param>
        internal static void ExportPrivateKeyRing(PgpSecretKeyRing secRing, Stream @out, bool asciiArmored)
        {
            if (asciiArmored)
            {
                using (Stream armoredOut = new ArmoredOutputStream(@out))
                {
                    secRing.Encode(armoredOut);
                }
            }
            else
            {
                secRing.Encode(@out);
            }
        }

        /// <summary>
        /// Exports a public key to a file or stream
        /// </summary>
        /// <param name="pubRing">the public key to export</param>
        /// <param name="out">the output stream to export to</param>
        /// <param name="asciiArmored">toggle exporting of ASCII Armored format output</param>
        internal static void ExportPublicKeyRing(PgpPublicKeyRing pubRing, Stream @out, bool asciiArmored)
        {
            if (asciiArmored)
            {
                using (Stream armoredOut = new ArmoredOutputStream(@out))
                {
                    pubRing.Encode(armoredOut);
                }
            }
            else
            {
                pubRing.Encode(@out);
            }
        }

        /// <summary>
        /// Exports a public key to a file
        /// </summary>
        /// <param name="pubRing">the public key to export</param>
        /// <param name="fileName">the name of the output file</param>
        /// <param name="asciiArmored">toggle exporting of ASCII Armored format output</param>
        internal static void ExportPublicKeyRing(PgpPublicKeyRing pubRing, string fileName, bool asciiArmored)
        {
            using (Stream output = System.IO.File.Create(fileName))
            {
                ExportPublicKeyRing(pubRing, output, asciiArmored);
            }
        }

        #endregion


        #region Private keys

        /// <summary>
        /// Exports a private key to a file
        /// </summary>
        /// <param name="secRing">the private key to export</param>
        /// <param name="fileName">the name of the output file</param>
        /// <param name="asciiArmored">toggle exporting of ASCII Armored format output</param>
        internal static void ExportPrivateKeyRing(PgpSecretKeyRing secRing, string fileName, bool asciiArmored)
        {
            using (Stream output = System.IO.File.Create(fileName))
            {
                ExportPrivateKeyRing(secRing, output, asciiArmored);
            }
        }

        /// <summary>
        /// Exports a key ring (the public key followed by the private key) to the specified file. 
        /// If a WrongPublicKeyException is thrown, then there is no key with the provided userId
        /// </summary>
        /// <param name="fileName">The name of the file to create and export the key to</param>
        /// <param name="userId">A user id bound to both secret and public keys</param>
        /// <remarks>This method exports public and secret keys in ASCII armored format.</remarks>
        public virtual void ExportKeyRing(string fileName, string userId)
        {
            ExportKeyRing(fileName, userId, true);
        }

        /// <summary>
        /// Exports a key ring (the public key followed by the private key) to the specified file. 
        /// If a WrongPublicKeyException is thrown, then there is no key with the provided userId
        /// </summary>
        /// <param name="fileName">The name of the file to create and export the key to</param>
        /// <param name="userId">A user id bound to both secret and public keys</param>
        /// <param name="asciiArmored">True to export as ASCII armored format (text) or false for binary format.</param>
        public virtual void ExportKeyRing(string fileName, string userId, bool asciiArmored)
        {
            using (Stream outputFile = System.IO.File.Create(fileName))
            {
                // The secret ring is written first and may be missing. A missing public ring
                // throws after the file has been created, possibly with the secret ring already in
                // it.
                try
                {
                    PgpSecretKeyRing secRing = FindSecretKeyRing(userId);
                    if (asciiArmored)
                    {
                        using (Stream armoredOut = new ArmoredOutputStream(outputFile))
                        {
                            secRing.Encode(armoredOut);
                        }
                    }
                    else
                    {
                        secRing.Encode(outputFile);
                    }
                }
                catch (WrongPrivateKeyException ignore)
                {
                }

                PgpPublicKeyRing pubRing = FindPublicKeyRing(userId);

                if (asciiArmored)
                {
                    using (Stream armoredOut = new ArmoredOutputStream(outputFile))
                    {
                        pubRing.Encode(armoredOut);
                    }
                }
                else
                {
                    pubRing.Encode(outputFile);
                }
            }
        }

        /// <summary>
        /// Exports a key ring identified by its key id to a file. 
        /// </summary>
        /// <param name="fileName">The output file name</param>
        /// <param name="keyId">Id of the key</param>
        /// <param name="asciiArmored">True to export as ASCII armored format (text) or false for binary format.</param>
        /// <exception cref="WrongPrivateKeyException">When no key with the specified keyId is found in the keystore</exception>
        public virtual void ExportKeyRing(string fileName, long keyId, bool asciiArmored)
        {
            // The file is shared for reading and writing, so other readers may open it while it is
            // being written.
            using (Stream outputFile = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                ExportKeyRing(outputFile, keyId, asciiArmored);
            }
        }

        /// <summary>
        /// Exports a key ring identified by its key id to a file. Exports the ring in ASCII armored format.
        /// </summary>
        /// <param name="fileName">The output file name</param>
        /// <param name="keyId">Id of the key</param>
        /// <exception cref="WrongPrivateKeyException">When no key with the specified keyId is found in the keystore</exception>
        public virtual void ExportKeyRing(string fileName, long keyId)
        {
            using (Stream outputFile = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                const bool asciiArmored = true;
                ExportKeyRing(outputFile, keyId, asciiArmored);
            }
        }

        /// <summary>
        /// Exports a private key bound to the user id to a file. Only the private key is exported.
        /// If a WrongPrivateKeyException is thrown, then there is no key with the provided userId
        /// </summary>
        /// <param name="fileName">The name of the file to create and export the key to</param>
        /// <param name="userId">A user id bound to both secret and public keys</param>
        /// <param name="asciiArmored">True to export as ASCII armored format (text) or false for binary format.</param>
        public virtual void ExportPrivateKey(string fileName, string userId, bool asciiArmored)
        {
            PgpSecretKeyRing secRing = FindSecretKeyRing(userId);

            ExportPrivateKeyRing(secRing, fileName, asciiArmored);
        }

        /// <summary>
        /// Exports a private key (not the public ring) to the specified file. 
        /// </summary>
        /// <param name="fileName">The name of the file to create and export the key to</param>
        /// <param name="keyId">The id of the key pair to export</param>
        /// <param name="asciiArmored">True to export as ASCII armored format (text) or false for binary format.</param>
        /// <exception cref="WrongPrivateKeyException">When no key with the specified keyId is found in the keystore</exception>
        public virtual void ExportPrivateKey(string fileName, long keyId, bool asciiArmored)
        {
            PgpSecretKeyRing secRing = FindSecretKeyRing(keyId);

            ExportPrivateKeyRing(secRing, fileName, asciiArmored);
        }

        /// <summary>
        /// Exports a private key bound to the user id to an output stream. Only the private key is exported.
        /// If a WrongPrivateKeyException is thrown, then there is no key with the provided userId.
        /// </summary>
        /// <param name="outStream">the output stream to export to (ex. existing FileStream)</param>
        /// <param name="userId">A user id bound to both secret and public keys</param>
        /// <param name="asciiArmored">True to export as ASCII armored format (text) or false for binary format.</param>
        /// <exception cref="WrongPrivateKeyException">When no key with the specified userId is found in the keystore</exception>
        public void ExportPrivateKey(Stream outStream, string userId, bool asciiArmored)
        {
            PgpSecretKeyRing secRing = FindSecretKeyRing(userId);

            ExportPrivateKeyRing(secRing, outStream, asciiArmored);
        }

        /// <summary>
        /// Exports a key ring identified by key id (the public key followed by the private key) to an output stream. 
        /// If a WrongPublicKeyException is thrown, then there is no key with the provided userId.
        /// </summary>
        /// <param name="outStream">the output stream to export to (ex. existing FileStream)</param>
        /// <param name="keyId">The key pair id</param>
        /// <param name="asciiArmored">True to export as ASCII armored format (text) or false for binary format.</param>
        /// <exception cref="WrongPrivateKeyException">When no key with the specified keyId is found in the keystore</exception>
        public virtual void ExportKeyRing(Stream outStream, long keyId, bool asciiArmored)
        {
            // A missing secret ring is skipped without error. A missing public key still throws
            // WrongPublicKeyException.
            try
            {
                PgpSecretKeyRing secRing = FindSecretKeyRing(keyId);
                if (asciiArmored)
                {
                    using (Stream armoredOut = new ArmoredOutputStream(outStream))
                    {
                        secRing.Encode(armoredOut);
                    }
                }
                else
                {
                    secRing.Encode(outStream);
                }
            }
            catch (WrongPrivateKeyException ignore)
            {
            }

            PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);
            if (asciiArmored)
            {
                using (Stream armoredOut = new ArmoredOutputStream(outStream))
                {
                    pubRing.Encode(armoredOut);
                }
            }
            else
            {
                pubRing.Encode(outStream);
            }
        }

        /// <summary>
        /// Exports a key ring (the public key followed by the private key) to an output stream. 
        /// If a WrongPublicKeyException is thrown, then there is no key with the provided userId.
        /// </summary>
        /// <param name="outStream">the output stream to export to (ex. existing FileStream)</param>
        /// <param name="userId">A user id bound to both secret and public keys</param>
        /// <param name="asciiArmored">True to export as ASCII armored format (text) or false for binary format.</param>
        public virtual void ExportKeyRing(Stream outStream, string userId, bool asciiArmored)
        {
            try
            {
                PgpSecretKeyRing secRing = FindSecretKeyRing(userId);
                if (asciiArmored)
                {
                    using (Stream armoredOut = new ArmoredOutputStream(outStream))
                    {
                        secRing.Encode(armoredOut);
                    }
                }
                else
                {
                    secRing.Encode(outStream);
                }
            }
            catch (WrongPrivateKeyException ignore)
            {
            }

            PgpPublicKeyRing pubRing = FindPublicKeyRing(userId);

            if (asciiArmored)
            {
                using (Stream armoredOut = new ArmoredOutputStream(outStream))
                {
                    pubRing.Encode(armoredOut);
                }
            }
            else
            {
                pubRing.Encode(outStream);
            }

        }
        #endregion

        /// <summary>
        /// Exports a private key bound to the user id into ASCII armored format
        /// </summary>
        /// <param name="userId">User Id bound to the key</param>
        /// <returns>The private key data</returns>
        /// <exception cref="WrongPrivateKeyException">When no key matching the user id is found in the keystore</exception>
        public string ExportPrivateKeyAsString(string userId)
        {

            using (MemoryStream bOut = new MemoryStream())
            {
                PgpSecretKeyRing secRing = FindSecretKeyRing(userId);

                using (Stream armoredOut = new ArmoredOutputStream(bOut))
                {
                    secRing.Encode(armoredOut);
                }

                return BaseLib.AsciiGetString(bOut);
            }
        }

        /// <summary>
        /// Exports a private key bound to the user id into ASCII armored format
        /// </summary>
        /// <param name="keyId">Id of the key</param>
        /// <returns>The private key data</returns>
        /// <exception cref="WrongPrivateKeyException">When no key with keyId is found in the keystore</exception>
        public string ExportPrivateKeyAsString(long keyId)
        {

            using (MemoryStream bOut = new MemoryStream())
            {
                PgpSecretKeyRing secRing = FindSecretKeyRing(keyId);

                using (Stream armoredOut = new ArmoredOutputStream(bOut))
                {
                    secRing.Encode(armoredOut);
                }

                return BaseLib.AsciiGetString(bOut);
            }
        }

        /// <summary>
        /// Exports the private key in binary format.
        /// </summary>
        /// <param name="userId">User Id bound to the key</param>
        /// <returns>The private key data</returns>
        /// <exception cref="WrongPrivateKeyException">When no key matching the user id is found in the keystore</exception>
        public byte[] ExportPrivateKeyBytes(string userId)
        {
            PgpSecretKeyRing secRing = FindSecretKeyRing(userId);

            return secRing.GetEncoded();
        }

        /// <summary>
        /// Exports the private key in binary format.
        /// </summary>
        /// <param name="keyId">Id of the key</param>
        /// <returns>The private key data</returns>
        /// <exception cref="WrongPrivateKeyException">When no key with keyId is found in the keystore</exception>
        public byte[] ExportPrivateKeyBytes(long keyId)
        {
            PgpSecretKeyRing secRing = FindSecretKeyRing(keyId);

            return secRing.GetEncoded();
        }

        /// <summary>
        /// Exports the private key bound to userId in a memory stream
        /// </summary>
        /// <param name="userId">User Id bound to the key</param>
        /// <returns>Stream containing the private key</returns>
        /// <exception cref="WrongPrivateKeyException">When no key matching the user id is found in the keystore</exception>
        public Stream ExportPrivateKeyStream(string userId)
        {
            PgpSecretKeyRing secRing = FindSecretKeyRing(userId);

            return new MemoryStream(secRing.GetEncoded());
        }

        /// <summary>
        /// Exports the private key bound to keyId in a memory stream
        /// </summary>
        /// <param name="keyId">User Id bound to the key</param>
        /// <returns>Stream containing the private key</returns>
        /// <exception cref="WrongPrivateKeyException">When no key with keyId is found in the keystore</exception>
        public Stream ExportPrivateKeyStream(long keyId)
        {
            PgpSecretKeyRing secRing = FindSecretKeyRing(keyId);

            return new MemoryStream(secRing.GetEncoded());
        }
        #endregion

        /// <summary>
        /// Returns true if the keystore contains a key with the exact userId.
        /// </summary>
        /// <param name="userId">the user id</param>
        /// <returns>True if there is a key, false otherwise</returns>
        /// <remarks>No partial search is performed the userId must match exactly the entire user id.</remarks>
        public bool ContainsKey(string userId)
        {
            ICollection pubRings = GetPublicKeyRingCollection(userId);

            if (pubRings.Count > 0)
            {
                return true;
            }
            ICollection secRings = GetSecretKeyRingCollection(userId);

            if (secRings.Count > 0)
            {
                return true;
            }
            // The hex-id check is reached only when no ring matched the text as a user id.
            if (regexHex.IsMatch(userId))
            {
                string hex = normalizeHexId(userId);
                return keyHexIds.Contains(hex);
            }

            return false;
        }

        public KeyPairInformation GetKey(string userId)
        {
            KeyPairInformation key = (KeyPairInformation)keys[GetKeyIdForUserId(userId)];

            if (key == null)
            {
                key = (KeyPairInformation)keys[GetKeyIdForKeyIdHex(userId)];
            }

            return key;
        }

        public KeyPairInformation GetKey(long keyId)
        {
            return (KeyPairInformation)keys[keyId];
        }

        /// <summary>
        /// Returns true if the keystore contains a public key with the exact userId.
        /// </summary>
        /// <param name="userId">the user id</param>
        /// <returns>True if there is a key, false otherwise</returns>
        /// <remarks>No partial search is performed the userId must match exactly the entire user id.</remarks>
        public bool ContainsPublicKey(string userId)
        {
            IEnumerator pub = GetPublicKeyRingCollection(userId).GetEnumerator();
            if (pub.MoveNext()) return true;
            return false;
        }

        /// <summary>
        /// Returns true if the keystore contains a private key with the exact userId.
        /// </summary>
        /// <param name="userId">the user id</param>
        /// <returns>True if there is a key, false otherwise</returns>
        /// <remarks>No partial search is performed the userId must match exactly the entire user id.</remarks>
        public bool ContainsPrivateKey(string userId)
        {
            ICollection secRings = GetSecretKeyRingCollection(userId);
            if (secRings.Count > 0) return true;
            return false;
        }

        /// <summary>
        /// Returns true if the keystore contains a key with the specified key id.
        /// </summary>
        /// <param name="keyId">the id of the key</param>
        /// <returns>True if there is a key, false otherwise</returns>
        public bool ContainsKey(long keyId)
        {
            // GetPublicKeyRing also finds secret-only keys, so the secret check below is reached
            // only when neither bundle holds the id.
            PgpPublicKeyRing pubRing = GetPublicKeyRing(keyId);
            if (pubRing != null)
            {
                return true;
            }
            PgpSecretKeyRing secRing = null;
            try
            {
                secRing = GetSecretKeyRing(keyId);
            }
            catch (WrongPrivateKeyException)
            {
                return false;
            }

            return secRing != null;
        }

        /// <summary>
        /// Returns true if the keystore contains a public key with the specified key id.
        /// </summary>
        /// <param name="keyId">the id of the key</param>
        /// <returns>True if there is a key, false otherwise</returns>
        public bool ContainsPublicKey(long keyId)
        {
            PgpPublicKeyRing pubRing = pubCollection.GetPublicKeyRing(keyId);
            if (pubRing != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true if the keystore contains a private key with the specified key id.
        /// </summary>
        /// <param name="keyId">the id of the key</param>
        /// <returns>True if there is a key, false otherwise</returns>
        public bool ContainsPrivateKey(long keyId)
        {
            PgpSecretKeyRing secRing = null;
            try
            {
                secRing = GetSecretKeyRing(keyId);
            }
            catch (WrongPrivateKeyException)
            {
                return false;
            }

            return secRing != null;
        }

        /// <summary>
        /// Proper key store loading.
        /// </summary>
        /// <param name="keystoreStream"></param>
        /// <param name="password"></param>
        public virtual void LoadFromStream(Stream keystoreStream, string password)
        {
            // Seeking is required because the stream is read twice: once to sniff the first object
            // and once to load it.
            if (!keystoreStream.CanSeek)
            {
                throw new ArgumentException("inputStream must be seek-able", "inputStream");
            }
            // The start position is saved because the probing below reads ahead. Each branch
            // rewinds to it before handing the stream to the real loader, so that loader sees the
            // data from the start.
            long pos = keystoreStream.Position;
            Stream sIn = PgpUtilities.GetDecoderStream(keystoreStream);

            if (sIn is ArmoredInputStream)
            {
                // For an armored stream, any data after the armor header is treated as key
                // material. It goes to the key importer, not the password-protected store reader.
                if (!((ArmoredInputStream)sIn).IsEndOfStream())
                {
                    //if not EOF, we have read enough to know it is PGP key
                    keystoreStream.Position = pos;
                    ImportKeyStream(keystoreStream, password);
                    return;
                }
            }
            else
            {
                PgpObjectFactory2 pgpFact = new PgpObjectFactory2(keystoreStream);
                object o = pgpFact.NextPgpObject();
                if (o is PgpPublicKeyRing)
                {
                    keystoreStream.Position = pos;
                    ImportKeyStream(keystoreStream, password);
                }
                else if (o is PgpSecretKeyRing)
                {
                    keystoreStream.Position = pos;
                    ImportKeyStream(keystoreStream, password);
                }
                else if (o is PgpLiteralData)
                {
                    keystoreStream.Position = pos;
                    LoadFromStreamInternal(keystoreStream, password);
                }
                else if (o is PgpEncryptedDataList)
                {
                    keystoreStream.Position = pos;
                    LoadFromStreamInternal(keystoreStream, password);
                }
                else
                {
                    throw new NonPGPDataException("The provided key storage does not contain valid key data.");
                }

                // The lookup tables are rebuilt only on this binary path. The armored path imports
                // through ImportKeyStream, which updates them key by key.
                On_LoadKeys();
            }
        }

        private void LoadFromStreamInternal(Stream keystoreStream, string password)
        {
            Stream keyIn = PgpUtilities.GetDecoderStream(keystoreStream);
            PgpObjectFactory pgpF = new PgpObjectFactory(keyIn);
            object pub = pgpF.NextPgpObject();
            // An unencrypted store, as written by SaveToStream, is two literal packets: public,
            // then secret. If the second packet is missing, the public keys stay loaded and the
            // secret bundle is left unchanged.
            if (pub is PgpLiteralData)
            {
                PgpLiteralData pkd = (PgpLiteralData)pub;

                if (pkd != null)
                {
                    byte[] data = ReadCollection(pkd);

                    LoadPublicKeysData(data);
                    pkd = (PgpLiteralData)pgpF.NextPgpObject();

                    if (pkd != null)
                    {
                        data = ReadCollection(pkd);
                        LoadSecretKeysData(data);
                        return;
                    }
                }
            }
            else if (pub is PgpEncryptedDataList)
            {
                PgpEncryptedDataList enc = (PgpEncryptedDataList)pub;
                // Only the first entry of the encrypted-data list is used. The store is expected
                // to hold exactly one password-based (PBE) packet, as written by Store. Any other
                // packet type fails this cast.
                PgpPbeEncryptedData pbe = (PgpPbeEncryptedData)enc[0];

                Stream clear = null;
                try
                {
                    // A wrong password shows up here as a data-validation error from the
                    // session-key check. It is turned into WrongPasswordException so callers can
                    // tell it apart from a corrupt file.
                    clear = pbe.GetDataStream(password.ToCharArray());
                }
                catch (PgpDataValidationException e)
                {
                    throw new WrongPasswordException("Password is incorrect.", e.GetBaseException());
                }

                pgpF = new PgpObjectFactory(clear);

                // The decrypted body must hold two literal packets in this order: the public
                // bundle, then the secret bundle. This matches the write order in Store.
                PgpLiteralData pkd = (PgpLiteralData)pgpF.NextPgpObject();

                byte[] pubKeys = ReadCollection(pkd);
                DateTime pubDate = pkd.ModificationTime;

                pkd = (PgpLiteralData)pgpF.NextPgpObject();

                byte[] secKeys = ReadCollection(pkd);
                DateTime secDate = pkd.ModificationTime;

                // The integrity check comes after both literal packets have been read. The
                // modification-detection code can only be checked once the whole decrypted stream
                // has been consumed. Nothing is loaded into the bundles until both checks pass, so
                // a tampered file leaves the current keys untouched.
                if (!pbe.IsIntegrityProtected())
                {
                    throw new PgpDataValidationException("no integrity protection found.");
                }

                if (!pbe.Verify())
                {
                    throw new PgpDataValidationException("store failed integrity check.");
                }
                LoadPublicKeysData(pubKeys);
                LoadSecretKeysData(secKeys);
                pubModifiedDate = pubDate;
                secModifiedDate = secDate;

                return;
            }
        }


        public void LoadFromStream(Stream keystoreStream)
        {
            LoadFromStream(keystoreStream, string.Empty);
        }

        public void SaveToStream(Stream keystoreStream)
        {
            // Writes both bundles as plain literal packets with no encryption. LoadFromStream
            // reads this back through its literal-data branch.
            WriteCollection(keystoreStream, "pubring.pkr", DateTime.UtcNow, GetPublicKeysData());
            WriteCollection(keystoreStream, "secring.skr", DateTime.UtcNow, GetSecretKeysData());
        }


        public virtual void Save()
        {
            // OnSave is raised before anything is written, and also for in-memory stores. Handlers
            // see the store in its final state.
            if (OnSave != null)
            {
                OnSave(this, new EventArgs());
            }
            if (inMemory)
            {
                return;
            }
            FileInfo file = new FileInfo(keystoreFileName);
            FileInfo bak = new FileInfo(file.FullName + ".bak");

            try
            {
                // The backup is made before File.Create below truncates the store. If that copy
                // fails, saving is aborted and the store file is left as it was.
                if (file.Exists && backupOnSave)
                {
                    //copy file to a backup location
                    Copy(file, bak);
                }
            }
            catch (Exception e)
            {
                throw new PgpException("exception preserving current store", e);
            }
            try
            {
                using (Stream output = System.IO.File.Create(keystoreFileName))
                {
                    Store(output, keystorePassword);
                }
            }
            catch (Exception e)
            {
                throw new PgpException("exception saving key store", e);
            }
        }
        public void SignPublicKey(string keyUserId, string signingKeyUserId, string signingKeyPassword)
        {
            PgpPublicKeyRing publicRing = FindPublicKeyRing(keyUserId);
            PgpPublicKey pubKey = publicRing.GetPublicKey();


            PgpSecretKey certKey = null;

            certKey = FindSecretKeyRing(signingKeyUserId).GetSecretKey();

            PgpSignatureGenerator sGen = null;
            try
            {
                sGen = new PgpSignatureGenerator(certKey.PublicKey.Algorithm, HashAlgorithmTag.Sha1);

                sGen.InitSign((int)PgpSignature.DefaultCertification, BaseLib.ExtractPrivateKey(certKey, signingKeyPassword));

                PgpSignature signature = sGen.GenerateCertification(keyUserId, pubKey);

                pubKey = PgpPublicKey.AddCertification(pubKey, keyUserId, signature);
            }
            catch (PgpException e)
            {
                if (e is PGPException)
                {
                    throw e;
                }
                else
                {
                    throw new PGPException("exception creating signature: " + e, e);
                }
            }
            publicRing = PgpPublicKeyRing.RemovePublicKey(publicRing, pubKey);


            publicRing = PgpPublicKeyRing.InsertPublicKey(publicRing, pubKey);

            ReplacePublicKeyRing(publicRing);
        }

        /// <summary>
        /// Changes the password for the private key (identified by a User Id) of the specified key pair.
        /// </summary>
        /// <param name="userId">The user id bound to the key.</param>
        /// <param name="oldPassword">old password.</param>
        /// <param name="newPassword">new password.</param>
        /// <returns>True if the secret key is found and successfully modified. False otherwise.</returns>
        /// <remarks>The operation changes the password for all secret keys bound to the user id.</remarks>
        public bool ChangePrivateKeyPassword(string userId, string oldPassword, string newPassword)
        {
            bool foundKeyPair = false;


            foreach (PgpSecretKeyRing secRing in GetSecretKeyRingCollection(userId))
            {
                SymmetricKeyAlgorithmTag encAlg
                    = secRing.GetSecretKey().KeyEncryptionAlgorithm;

                PgpSecretKeyRing secRingNew = null;

                try
                {
                    secRingNew = PgpSecretKeyRing.CopyWithNewPassword(secRing, 
                        oldPassword.ToCharArray(), newPassword.ToCharArray(), encAlg, new SecureRandom());
                }
                catch (PgpException e)
                {
                    // A wrong password is recognised by the start of the BouncyCastle checksum
                    // error message, compared in lower case. If the library rewords that message,
                    // it comes through as a plain PgpException instead of WrongPasswordException.
                    if (e.Message.ToLower().StartsWith("checksum mismatch at 0 of 2"))
                    {
                        throw new WrongPasswordException("Secret key password incorrect.", e);
                    }
                    else
                    {
                        throw e;
                    }
                }
                // Only the secret ring is swapped. The public ring and its lookup entries stay.
                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secRing);


                secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secRingNew);
                KeyPairInformation info = (KeyPairInformation)keys[secRingNew.GetPublicKey().KeyId];
                if (info != null)
                {
                    info.PrivateRing = secRingNew;
                }

                foundKeyPair = true;
            }

            if (autoSave)
            {
                Save();
            }
            return foundKeyPair;
        }

        /// <summary>
        /// Checks if the provided password is valid for the key store data.
        /// </summary>
        /// <remarks>A valid key store is a key store that contains enrypted public and private key data.</remarks>
        /// <param name="keyStoreStream"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static bool CheckPassword(Stream keyStoreStream, string password)
        {
            using (Stream inNoDecrypt = PgpUtilities.GetDecoderStream(keyStoreStream))
            {
                try
                {
                    PgpObjectFactory pgpF = new PgpObjectFactory(inNoDecrypt);
                    PgpEncryptedDataList enc = (PgpEncryptedDataList)pgpF.NextPgpObject();
                    // Only the session key is decrypted here. A wrong password fails at this step,
                    // but the integrity of the content is not checked.
                    PgpPbeEncryptedData pbe = (PgpPbeEncryptedData)enc[0];
                    pbe.GetDataStream(password.ToCharArray());
                    return true;
                }
                catch (PgpException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Checks if the provided password is valid for the key store data.
        /// </summary>
        /// <remarks>A valid key store is a key store that contains enrypted public and private key data.</remarks>
        /// <param name="keyStoreFileName">the path to the key store</param>
        /// <param name="password">the password to check</param>
        /// <returns></returns>
        public static bool CheckPassword(string keyStoreFileName, string password)
        {
            using (Stream keyStoreFile = System.IO.File.OpenRead(keyStoreFileName))
            {
                return CheckPassword(keyStoreFile, password);
            }
        }
        #region Key Pair Management

        /// <summary>
        /// Changes the private key password of the specified secret key.
        /// </summary>
        /// <param name="keyId">The id of the key pair</param>
        /// <param name="oldPassword">The current password for the key</param>
        /// <param name="newPassword">The new password for the key</param>
        /// <exception cref="WrongPasswordException">When the oldPassword is incorrect</exception>
        public void ChangePrivateKeyPassword(long keyId, string oldPassword, string newPassword)
        {
            PgpSecretKeyRing ring = GetSecretKeyRing(keyId);

            SymmetricKeyAlgorithmTag encAlg = ring.GetSecretKey().KeyEncryptionAlgorithm;

            try
            {
                // The new ring keeps the key-encryption cipher the old ring used. Only the
                // password changes.
                ring = PgpSecretKeyRing.CopyWithNewPassword(ring,
                oldPassword.ToCharArray(), newPassword.ToCharArray(), encAlg, new SecureRandom());
            }
            catch (PgpException e)
            {
                // Wrong-password detection relies on the same message-text match as the user-id
                // overload.
                if (e.Message.ToLower().StartsWith("checksum mismatch at 0 of 2"))
                {
                    throw new WrongPasswordException("Secret key password incorrect.", e);
                }
                else
                {
                    throw e;
                }
            }

            // The old secret ring is removed by key id before the re-encrypted secret ring is
            // added back. The public ring stays.
            secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, ring);
            secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, ring);
            KeyPairInformation info = (KeyPairInformation)keys[ring.GetPublicKey().KeyId];
            if (info != null)
            {
                info.PrivateRing = ring;
            }

            if (autoSave)
            {
                Save();
            }
        }

        /// <summary>
        /// Deletes the whole key pair bound to the specified user id. This method is the same as
        /// gpg --delete-secret-keys and gpg --delete-keys in one method. 
        /// If you want to delete only the secret key, but keep the public key, then please user DeletePrivateKey method
        /// </summary>
        /// <param name="userId">The user id bound to the key pair</param>
        /// <returns></returns>
        /// <remarks>
        /// This operation will remove the public key and the private key.
        /// </remarks>
        public bool DeleteKeyPair(string userId)
        {
            IEnumerator pub = GetPublicKeyRingCollection(userId).GetEnumerator();

            ICollection _sec = GetSecretKeyRingCollection(userId);

            // Only the first matching public ring is removed, along with the secret ring of the
            // same key id. Other keys that share the user id stay.
            long keyID = -1;
            bool deleted = false;
            while (pub.MoveNext())
            {
                PgpPublicKeyRing ring = (PgpPublicKeyRing)pub.Current;

                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, ring);

                On_RemovePublicRing(ring);
                keys.Remove(ring.GetPublicKey().KeyId);
                keyID = ring.GetPublicKey().KeyId;
                deleted = true;
                break;
            }

            if (deleted)
            {
                PgpSecretKeyRing sec = GetSecretKeyRing(keyID);
                if (sec != null)
                {
                    secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, sec);

                    On_RemoveSecretRing(sec);
                }
            }
            else
            {
                // With no public ring matched, only the first matching secret ring is removed, and
                // the method returns false.
                IEnumerator secu = _sec.GetEnumerator();

                while (secu.MoveNext())
                {
                    PgpSecretKeyRing ring = (PgpSecretKeyRing)secu.Current;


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

        #region User Ids

        /// <summary>
        /// Adds a new user id for the key bound to the key pair. Useful for adding email address aliases to your key.
        /// </summary>
        /// <param name="keyId">The id of the key pair</param>
        /// <param name="privateKeyPassword">the private key password</param>
        /// <param name="newUserId">the new user id to assign</param>
        /// <exception cref="PGPException">If the key pair equal to the keyId cannot be found.</exception>
        public void AddUserId(long keyId, string privateKeyPassword, string newUserId)
        {
            PgpPublicKeyRing publicRing = GetPublicKeyRing(keyId);
            if (publicRing == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }
            PgpPublicKey pubKey = publicRing.GetPublicKey();

            PgpSignatureGenerator sGen = null;
            try
            {
                sGen = new PgpSignatureGenerator(pubKey.Algorithm, HashAlgorithmTag.Sha1);
            }
            catch (Exception e)
            {
                throw new PGPException("creating signature generator: " + e, e);
            }


            PgpSecretKeyRing secRing = GetSecretKeyRing(pubKey.KeyId);
            if (secRing == null)
            {
                throw new WrongPrivateKeyException("No secret key found. You must have the secret key with key Id :" + keyId);
            }

            try
            {
                sGen.InitSign((int)PgpSignature.PositiveCertification, BaseLib.ExtractPrivateKey(secRing.GetSecretKey(), privateKeyPassword));

                PgpSignature signature = sGen.GenerateCertification(newUserId, pubKey);

                PgpPublicKey newPubKey = PgpPublicKey.AddCertification(pubKey, newUserId, signature);

                publicRing = PgpPublicKeyRing.RemovePublicKey(publicRing, pubKey);

                publicRing = PgpPublicKeyRing.InsertPublicKey(publicRing, newPubKey);

            }
            catch (Exception e)
            {
                throw new PGPException("creating signature for userId : " + newUserId, e);
            }


            ReplacePublicKeyRing(publicRing);
        }

        /// <summary>
        /// Deletes a user id for the key bound to the key pair. If that is the only user id, then the whole key pair is deleted.
        /// </summary>
        /// <param name="keyId">The id of the key pair</param>
        /// <param name="userId">the user id to delete</param>
        public bool DeleteUserId(long keyId, string userId)
        {
            PgpPublicKeyRing publicRing = GetPublicKeyRing(keyId);
            if (publicRing == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }

            PgpPublicKey key = publicRing.GetPublicKey();
            // Removing a certification that the key does not carry returns null. The ring is then
            // left alone.
            PgpPublicKey newKey = PgpPublicKey.RemoveCertification(key, userId);

            if (newKey != null)
            {
                publicRing = PgpPublicKeyRing.RemovePublicKey(publicRing, key);
                publicRing = PgpPublicKeyRing.InsertPublicKey(publicRing, newKey);

                ReplacePublicKeyRing(publicRing);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Changes a user id for the key bound to the key pair. 
        /// </summary>
        /// <param name="keyId">The id of the key pair</param>
        /// <param name="privateKeyPassword">the private key password</param>
        /// <param name="oldUserId">the old user id</param>
        /// <param name="newUserId">the new user id </param>
        /// <returns>True if there is secret key with the specified id</returns>
        /// <exception cref="PGPException">If the key pair equal to the keyId cannot be found.</exception>
        public bool ChangeUserId(long keyId, string privateKeyPassword, string oldUserId, string newUserId)
        {
            PgpPublicKeyRing publicRing = GetPublicKeyRing(keyId);
            if (publicRing == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }
            PgpPublicKey key = publicRing.GetPublicKey();

            // A null result means the key does not carry oldUserId. In that case nothing changes
            // and false is returned.
            key = PgpPublicKey.RemoveCertification(key, oldUserId);

            if (key != null)
            {
                PgpSignatureGenerator sGen = null;
                try
                {
                    sGen = new PgpSignatureGenerator(key.Algorithm, HashAlgorithmTag.Sha1);
                }
                catch (Exception e)
                {
                    throw new PGPException("creating signature generator: " + e, e);
                }


                PgpSecretKeyRing secRing = GetSecretKeyRing(key.KeyId);
                if (secRing == null)
                {
                    throw new WrongPrivateKeyException("No secret key found. You must have the secret key with key Id :" + keyId);
                }

                try
                {
                    sGen.InitSign((int)PgpSignature.PositiveCertification, BaseLib.ExtractPrivateKey(secRing.GetSecretKey(), privateKeyPassword));

                    PgpSignature signature = sGen.GenerateCertification(newUserId, key);

                    PgpPublicKey newPubKey = PgpPublicKey.AddCertification(key, newUserId, signature);

                    publicRing = PgpPublicKeyRing.RemovePublicKey(publicRing, key);

                    publicRing = PgpPublicKeyRing.InsertPublicKey(publicRing, newPubKey);

                }
                catch (Exception e)
                {
                    throw new PGPException("creating signature for userId : " + newUserId, e);
                }


                ReplacePublicKeyRing(publicRing);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Changes the primary user id for the key bound to the key pair. 
        /// </summary>
        /// <param name="keyId">The id of the key pair</param>
        /// <param name="privateKeyPassword">the private key password</param>
        /// <param name="newUserId">the new primary user id</param>
        public void ChangePrimaryUserId(long keyId, string privateKeyPassword, string newUserId)
        {
            PgpPublicKeyRing publicRing = GetPublicKeyRing(keyId);
            if (publicRing == null)
            {
                throw new WrongPublicKeyException("No public key exists with key Id :" + keyId);
            }
            PgpPublicKey key = publicRing.GetPublicKey();

            IEnumerator _iterUsers = key.GetUserIds().GetEnumerator();
            string oldUserId = null;
            // The first user id on the key is treated as primary and replaced. A key with no user
            // id gets the new one added.
            if (_iterUsers.MoveNext())
            {
                oldUserId = (string)_iterUsers.Current;
            }
            if (oldUserId != null)
            {
                ChangeUserId(keyId, privateKeyPassword, oldUserId, newUserId);
            }
            else
            {
                AddUserId(keyId, privateKeyPassword, newUserId);
            }
        }

        #endregion

        /// <summary>
        /// Deletes the private (secret) key bound to the user id. It works even if there is no public key bound to the user id.
        /// </summary>
        /// <param name="userId">User Id</param>
        /// <returns>True if a private key with the specified user id is found, false otherwise.</returns>
        public bool DeletePrivateKey(string userId)
        {
            ICollection _sec = GetSecretKeyRingCollection(userId);

            bool deleted = false;

            IEnumerator secu = _sec.GetEnumerator();

            while (secu.MoveNext())
            {
                PgpSecretKeyRing ring = (PgpSecretKeyRing)secu.Current;

                // Only the first matching secret ring is deleted. The public ring is kept.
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
        /// Deletes the public key bound to the user id. It works even if there is no private key bound to the user id.
        /// </summary>
        /// <param name="userId">User Id</param>
        /// <returns>True if a public key with the specified user id is found, false otherwise.</returns>
        public bool DeletePublicKey(string userId)
        {
            IEnumerator _pub = GetPublicKeyRingCollection(userId).GetEnumerator();

            bool deleted = false;
            while (_pub.MoveNext())
            {
                PgpPublicKeyRing ring = (PgpPublicKeyRing)_pub.Current;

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
        /// Deletes the private (secret) key with the key Id. If there is no private key with the keyId specified, nothing happens and false is returned.
        /// </summary>
        /// <param name="keyId">Id of the key pair</param>
        /// <returns>True if a private key with keyId is found, false otherwise.</returns>
        public bool DeletePrivateKey(long keyId)
        {
            bool found = false;
            PgpSecretKeyRing secRing = GetSecretKeyRing(keyId);

            if (secRing != null)
            {
                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secRing);
                On_RemoveSecretRing(secRing);
                found = true;
            }

            if (autoSave)
            {
                Save();
            }

            return found;
        }

        /// <summary>
        /// Deletes the public key with the key Id. If there is no public key with the keyId specified, nothing happens and false is returned.
        /// </summary>
        /// <param name="keyId">Id of the key pair</param>
        /// <returns>True if a private key with keyId is found, false otherwise.</returns>
        public bool DeletePublicKey(long keyId)
        {
            bool found = false;

            PgpPublicKeyRing pubRing = pubCollection.GetPublicKeyRing(keyId);
            if (pubRing != null)
            {
                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pubRing);
                On_RemovePublicRing(pubRing);
                keys.Remove(pubRing.GetPublicKey().KeyId);
                found = true;
            }
            if (autoSave)
            {
                Save();
            }
            return found;
        }

        /// <summary>
        /// Deletes a key pair (both the private and the public key) with the key Id. If there is no public key with the keyId specified, nothing happens and false is returned.
        /// </summary>
        /// <param name="keyId">Id of the key pair</param>
        /// <returns>True if a key pair with keyId is found, false otherwise.</returns>
        /// <remarks>This operation will remove the public key and the private key. (gpg --delete-secret-keys --delete-keys)</remarks>
        public bool DeleteKeyPair(long keyId)
        {
            bool found = false;

            PgpSecretKeyRing secRing = GetSecretKeyRing(keyId);

            PgpPublicKeyRing pubRing = pubCollection.GetPublicKeyRing(keyId);

            if (pubRing != null)
            {
                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pubRing);
                On_RemovePublicRing(pubRing);
                keys.Remove(pubRing.GetPublicKey().KeyId);
                found = true;
            }
            if (secRing != null)
            {
                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secRing);
                found = true;
            }
            if (autoSave)
            {
                Save();
            }

            return found;
        }

        #endregion

        #region Key Pair Generation

        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, string userId, string password)
        {
            return
                GenerateEccKeyPair(
                    curve, userId, password,
                    new CompressionAlgorithm[]{CompressionAlgorithm.ZIP, CompressionAlgorithm.BZIP2, 
                        CompressionAlgorithm.ZLIB, CompressionAlgorithm.UNCOMPRESSED,},
                    new HashAlgorithm[]{HashAlgorithm.SHA256, HashAlgorithm.SHA384, HashAlgorithm.SHA512, HashAlgorithm.SHA224},
                    new CypherAlgorithm[]{CypherAlgorithm.AES_256, CypherAlgorithm.AES_192, CypherAlgorithm.AES_128});
        }

        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, string userId, string password, 
            CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes)
        {
            // Any curve other than P256, P384 or P521 falls back to 256 bits (P-256) here. The
            // overload that takes validToDate throws instead.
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
            return GenerateKeyPair(keySize, userId, KeyStore.EC, password, ToString(compressionTypes),
                                   ToString(hashingAlgorithmTypes), ToString(cipherTypes), 0);
        }
        public KeyPairInformation GenerateEccKeyPair(EcCurve curve, string userId, string password, 
            CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes, 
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
                throw new ArgumentException("Please specify the Elliptic Curve for this key pair", "curve");
            }

            // Only whole days count. For example, a date 36 hours ahead gives 1 day. A date less
            // than 24 hours ahead, or in the past, gives 0 or less, and such a key is generated
            // with no expiry.
            TimeSpan validFor = validToDate.Subtract(DateTime.Now);
            return GenerateKeyPair(keySize, userId, KeyStore.EC, password, ToString(compressionTypes),
                                   ToString(hashingAlgorithmTypes), ToString(cipherTypes), validFor.Days);
        }
        public KeyPairInformation GenerateRsaKeyPair(int keySize, string userId, string password)
        {
            return GenerateKeyPair(keySize, userId, KeyStore.RSA,
                password, "ZIP, UNCOMPRESSED, BZIP2, ZLIB",
                "SHA256, SHA384, SHA512, SHA1, RIPEMD160, MD5",
                "AES_128, AES_192, AES_256, CAST5, TRIPLE_DES, TWOFISH", 0);
        }

        public KeyPairInformation GenerateElgamalKeyPair(int keySize, string userId, string password)
        {
            return GenerateKeyPair(keySize, userId, KeyStore.ELGAMAL,
                password, "ZIP, UNCOMPRESSED, BZIP2, ZLIB",
                "SHA256, SHA384, SHA512, SHA1, RIPEMD160, MD5",
                "AES_128, AES_192, AES_256, CAST5, TRIPLE_DES, TWOFISH", 0);
        }

        public KeyPairInformation GenerateKeyPair(int keySize, string userId, string password)
        {
            return GenerateKeyPair(keySize, userId, RSA, password, "BZIP2, ZLIB, ZIP, UNCOMPRESSED",
                "SHA256, SHA384, SHA512, SHA1, RIPEMD160, MD5", "AES_256, AES_192, AES_128, CAST5, TRIPLE_DES, TWOFISH", 0);
        }


        public KeyPairInformation GenerateKeyPair(int keySize, string userId, KeyAlgorithm keyAlgorithm, string password,
            CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes)
        {
            return GenerateKeyPair(keySize, userId, keyAlgorithm.ToString(), password, ToString(compressionTypes),
                ToString(hashingAlgorithmTypes), ToString(cipherTypes), 0);
        }

        public KeyPairInformation GenerateKeyPair(int keySize, string userId, string keyAlgorithm, string password,
            string compressionTypes, string hashingAlgorithmTypes, string cipherTypes)
        {
            return GenerateKeyPair(keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes,
                cipherTypes, 0);
        }

        public KeyPairInformation GenerateKeyPair(int keySize, string userId, KeyAlgorithm keyAlgorithm, string password,
            CompressionAlgorithm[] compressionTypes, HashAlgorithm[] hashingAlgorithmTypes, CypherAlgorithm[] cipherTypes,
            DateTime validToDate)
        {
            TimeSpan validFor = validToDate.Subtract(DateTime.Now);
            return GenerateKeyPair(keySize, userId, keyAlgorithm.ToString(), password, ToString(compressionTypes),
                ToString(hashingAlgorithmTypes), ToString(cipherTypes), validFor.Days);
        }

        public KeyPairInformation GenerateKeyPair(int keySize, string userId, string keyAlgorithm, string password,
            string compressionTypes, string hashingAlgorithmTypes, string cipherTypes, DateTime validToDate)
        {
            TimeSpan validFor = validToDate.Subtract(DateTime.Now);
            return GenerateKeyPair(keySize, userId, keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes,
                cipherTypes, validFor.Days);
        }

        public KeyPairInformation GenerateKeyPair(int keySize, string userId, 
            string keyAlgorithm, string password, string compressionTypes, 
            string hashingAlgorithmTypes, string cipherTypes, long expirationAfterDays)
        {
            PgpKeyRingGenerator ringGen = CreateKeyRingGenerator(pgp6Compatible, keySize, userId,
                keyAlgorithm, password, compressionTypes, hashingAlgorithmTypes, cipherTypes, expirationAfterDays);

            // Both rings come from the same generator, so they share the primary key id that
            // indexes the keys table.
            PgpSecretKeyRing secring = ringGen.GenerateSecretKeyRing();
            PgpPublicKeyRing pubring = ringGen.GeneratePublicKeyRing();

            secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secring);
            pubCollection = PgpPublicKeyRingBundle.AddPublicKeyRing(pubCollection, pubring);

            KeyPairInformation pairInformation = On_AddPublicKey(pubring);

            pairInformation.PublicRing = pubring;
            pairInformation.PrivateRing = secring;

            keys[secring.GetPublicKey().KeyId] = pairInformation;
            if (autoSave)
            {
                Save();
            }

            return pairInformation;
        }
        #endregion

        #region Trust management

        /// <summary>
        /// Changes the trust level for a key
        /// </summary>
        /// <param name="keyId">the key id to change the level for</param>
        /// <param name="trustValue">the new trust level</param>
        public void SetTrust(long keyId, TrustLevel trustValue)
        {
            PgpPublicKeyRing sasi = FindPublicKeyRing(keyId);
            PgpPublicKey key = sasi.GetPublicKey();

            TrustPacket trustPacket = new TrustPacket((int)trustValue);
            // The trust level is written straight into the BouncyCastle key's private field
            // "trustPk" by reflection, because the library exposes no setter for it. Renaming that
            // field in a library update breaks this line. The key object is changed in place, and
            // this happens before the ring is rebuilt below.
            ReflectionUtils.SetPrivateField(key, "trustPk", trustPacket);

            // Rings are immutable, so the changed key is taken out and put back in to get a new
            // ring object. ReplacePublicKeyRing then swaps that new ring into both bundles.
            sasi = PgpPublicKeyRing.RemovePublicKey(sasi, key);
            sasi = PgpPublicKeyRing.InsertPublicKey(sasi, key);

            ReplacePublicKeyRing(sasi);
        }

        /// <summary>
        /// Changes the trust level for a key
        /// </summary>
        /// <param name="userId">the key id to change the level for</param>
        /// <param name="trustValue">the new trust level</param>
        public void SetTrust(string userId, TrustLevel trustValue)
        {
            PgpPublicKeyRing sasi = FindPublicKeyRing(userId);
            PgpPublicKey key = sasi.GetPublicKey();

            TrustPacket trustPacket = new TrustPacket((int)trustValue);
            // Same reflection write as in the key-id overload. It depends on the BouncyCastle
            // private field name "trustPk".
            ReflectionUtils.SetPrivateField(key, "trustPk", trustPacket);


            sasi = PgpPublicKeyRing.RemovePublicKey(sasi, key);

            sasi = PgpPublicKeyRing.InsertPublicKey(sasi, key);

            ReplacePublicKeyRing(sasi);
        }

        /// <summary>
        /// Checks if the specified key is trusted by the User (in the KeyStore) or by signing trusted identities (other keys in the KeyStore).
        /// </summary>
        /// <param name="keyId">the key id to check the trust on</param>
        /// <returns>true if the specified key is trusted</returns>
        public bool IsTrusted(long keyId)
        {
            PgpPublicKeyRing ring = FindPublicKeyRing(keyId);

            PgpPublicKey key = ring.GetPublicKey();

            if (IsTrustedInKeyStore(keyId))
            {
                return true;
            }

            // Trust through introducers goes one level only. A certifying key must itself carry a
            // trust signature from a key we hold the secret for.
            foreach (PgpSignature signature in key.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                if (signature.KeyId != key.KeyId)
                {
                    if (IsTrustedIntroducer(signature.KeyId) && IsCertificationValid(signature, key))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks if the specified key is trusted by the User (in the KeyStore) or by signing trusted identities (other keys in the KeyStore).
        /// </summary>
        /// <param name="userId">the key's user id to check the trust on</param>
        /// <returns>true if the specified key is trusted</returns>
        public bool IsTrusted(string userId)
        {
            PgpPublicKeyRing ring = FindPublicKeyRing(userId);

            PgpPublicKey key = ring.GetPublicKey();

            if (IsTrustedInKeyStore(key.KeyId))
            {
                return true;
            }

            foreach (PgpSignature signature in key.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                if (signature.KeyId != key.KeyId)
                {
                    if (IsTrustedIntroducer(signature.KeyId) && IsCertificationValid(signature, key))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        #region Sign key as trusted or verify key as trusted

        /// <summary>
        /// Sings a key,  making it trusted with the supplied secret/signer key. This does not grant the signed key (the target) the right to sign other keys.
        /// </summary>
        /// <param name="keyId">the key that will get signed</param>
        /// <param name="signingKeyId">the key id to sign the other key with</param>
        /// <param name="signingPassword">the secret key password</param>
        public void SignPublicKey(long keyId, long signingKeyId, string signingPassword)
        {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);

            PgpPublicKey pubKey = pubRing.GetPublicKey();

            PgpSecretKey certKey = null;

            try
            {
                certKey = secCollection.GetSecretKey(signingKeyId);
            }
            catch (PgpException e)
            {
                throw BaseLib.newPGPException(e);
            }

            if (certKey == null)
            {
                throw new WrongPrivateKeyException("No key found with Key Id: " + signingKeyId);
            }


            // The signature is bound to the key's first user id. An empty string is used if the
            // key has none.
            String currentUserId = "";
            IEnumerator iter = pubKey.GetUserIds().GetEnumerator();
            while (iter.MoveNext())
            {
                currentUserId = (string)iter.Current;
                break;
            }

            InternalSignKey(pubRing, pubKey, currentUserId, certKey, signingPassword);
        }

        /// <summary>
        /// Make a key trusted introducer (able to sign other keys as trusted)
        /// </summary>
        /// <param name="keyId">the target key id that gets trust introducer rights</param>
        /// <param name="signingKeyId">the key id to sign the other key and to grant trust rights to. It has to be a private key with matching public key bound to it</param>
        /// <param name="signingKeyPassword">the password for the key id to sign the other key with</param>
        public void SignPublicKeyAsTrustedIntroducer(long keyId, long signingKeyId, string signingKeyPassword)
        {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(keyId);

            PgpPublicKey pubKey = pubRing.GetPublicKey();

            PgpSecretKey certKey = null;

            try
            {
                certKey = secCollection.GetSecretKey(signingKeyId);
            }
            catch (PgpException e)
            {
                throw BaseLib.newPGPException(e);
            }
            if (certKey == null)
            {
                throw new WrongPrivateKeyException("No key found with Key Id: " + signingKeyId);
            }


            String currentUserId = "";
            IEnumerator iter = pubKey.GetUserIds().GetEnumerator();
            while (iter.MoveNext())
            {
                currentUserId = (string)iter.Current;
                break;
            }



            InternalSignKeyAsTrustedIntroducer(pubRing, pubKey, currentUserId, certKey, signingKeyPassword);
        }

        /// <summary>
        /// Make a key trusted introducer (able to sign other keys as trusted)
        /// </summary>
        /// <param name="userId">the target key bound to this user id is the one that gets trust introducer rights</param>
        /// <param name="signingKeyUserId">the user id of the key bound to it to sign the other key and to grant trust rights to. It has to be a private key with matching public key bound to it</param>
        /// <param name="signingKeyPassword">the password for the key id to sign the other key with</param>
        public void SignPublicKeyAsTrustedIntroducer(string userId, long signingKeyUserId, string signingKeyPassword)
        {
            PgpPublicKeyRing pubRing = FindPublicKeyRing(userId);

            PgpPublicKey pubKey = pubRing.GetPublicKey();

            PgpSecretKey certKey = null;

            try
            {
                certKey = secCollection.GetSecretKey(signingKeyUserId);
            }
            catch (PgpException e)
            {
                throw BaseLib.newPGPException(e);
            }
            if (certKey == null)
            {
                throw new WrongPrivateKeyException("No key found with Key Id: " + signingKeyUserId);
            }


            String currentUserId = "";
            IEnumerator iter = pubKey.GetUserIds().GetEnumerator();
            while (iter.MoveNext())
            {
                currentUserId = (string)iter.Current;
                break;
            }



            InternalSignKeyAsTrustedIntroducer(pubRing, pubKey, currentUserId, certKey, signingKeyPassword);
        }

        #endregion



        #endregion

        #region Private and internal methods

        /// <summary>
        /// Internal method for key signing, use this one if you have key related to more than one user ID
        /// </summary>
        /// <param name="pubRing"></param>
        /// <param name="pubKey"></param>
        /// <param name="keyUserId"></param>
        /// <param name="certKey"></param>
        /// <param name="signPassword"></param>
        private void InternalSignKey(PgpPublicKeyRing pubRing, PgpPublicKey pubKey, string keyUserId,
            PgpSecretKey certKey, string signPassword)
        {


            PgpSignatureGenerator sGen = null;
            try
            {
                sGen = new PgpSignatureGenerator(certKey.PublicKey.Algorithm, HashAlgorithmTag.Sha1);

                sGen.InitSign(PgpSignature.DefaultCertification, BaseLib.ExtractPrivateKey(certKey, signPassword));

                PgpSignature signature = sGen.GenerateCertification(keyUserId, pubKey);

                pubKey = PgpPublicKey.AddCertification(pubKey, keyUserId, signature);
            }
            catch (Exception e)
            {
                if (e is PGPException)
                {
                    throw e;
                }
                else
                {
                    throw new PGPException("exception creating signature: " + e, e);
                }
            }
            // The certified key replaces the old one through remove and insert, because rings are
            // immutable. ReplacePublicKeyRing then updates the bundles and saves.
            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubKey);

            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, pubKey);

            ReplacePublicKeyRing(pubRing);
        }

        private void InternalSignKeyAsTrustedIntroducer(PgpPublicKeyRing pubRing, PgpPublicKey pubKey, string keyUserId,
            PgpSecretKey certKey, string signPassword)
        {
            PgpSignatureGenerator sGen = null;
            try
            {
                sGen = new PgpSignatureGenerator(certKey.PublicKey.Algorithm, HashAlgorithmTag.Sha1);

                sGen.InitSign(PgpSignature.DefaultCertification, BaseLib.ExtractPrivateKey(certKey, signPassword));

                PgpSignatureSubpacketGenerator spGen = new PgpSignatureSubpacketGenerator();


                // A creation time must be set by hand, because supplying hashed subpackets
                // replaces the ones the generator would add by default.
                spGen.SetSignatureCreationTime(false, DateTime.UtcNow);
                // Trust signature with depth 1 and amount 120, in the hashed area.
                // IsTrustedIntroducer looks for this subpacket when it decides whether a signer
                // may vouch for others.
                spGen.SetTrust(false, 1, 120);

                sGen.SetHashedSubpackets(spGen.Generate());


                PgpSignatureSubpacketGeneratorExtended spGenUnhashed = new PgpSignatureSubpacketGeneratorExtended();
                // The issuer key id goes in the unhashed area, so that verifiers can find the
                // signing key without the hashed data depending on it.
                spGenUnhashed.SetIssuerKeyID(false, certKey.KeyId);

                sGen.SetUnhashedSubpackets(spGenUnhashed.Generate());

                PgpSignature signature = sGen.GenerateCertification(keyUserId, pubKey);

                pubKey = PgpPublicKey.AddCertification(pubKey, keyUserId, signature);
            }
            catch (Exception e)
            {
                throw new PGPException("exception creating signature: " + e, e);
            }
            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubKey);

            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, pubKey);

            ReplacePublicKeyRing(pubRing);
        }

        private bool IsTrustedInKeyStore(long keyId)
        {
            PgpPublicKeyRing ring = FindPublicKeyRing(keyId);
            PgpPublicKey key = ring.GetPublicKey();

            KeyPairInformation info = (KeyPairInformation)keys[key.KeyId];

            // The key must have an entry in the keys table. Finding the ring does not guarantee
            // that entry exists.
            TrustLevel trust = info.Trust;

            if (trust >= TrustLevel.TRUST_ALWAYS)
            {
                return true;
            }

            // Besides the explicit trust level, a key counts as trusted when it carries a valid
            // certification from any key whose secret ring is in this store. Self-signatures are
            // ignored.
            foreach (PgpSignature signature in key.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                if (signature.KeyId != key.KeyId)
                {
                    try
                    {
                        if (secCollection.Contains(signature.KeyId) && IsCertificationValid(signature, key))
                        {
                            return true;
                        }
                    }
                    catch (PgpException)
                    {
                        return false;
                    }
                }
            }

            return false;
        }

        private bool IsTrustedIntroducer(long keyId)
        {
            PgpPublicKeyRing ring = GetPublicKeyRing(keyId);
            if (ring == null)
            {
                return false;
            }
            PgpPublicKey key = ring.GetPublicKey();

            foreach (PgpSignature signature in key.GetSignaturesOfType(PgpSignature.DefaultCertification))
            {
                // Only certifications from another key that carry a trust-signature subpacket in
                // the hashed area count. A plain certification does not make the signer an
                // introducer.
                if (signature.KeyId != key.KeyId && signature.HasSubpackets)
                {
                    PgpSignatureSubpacketVector signatureSubPacketVector = signature.GetHashedSubPackets();
                    SignatureSubpacket trustPack = signatureSubPacketVector.GetSubpacket(SignatureSubpacketTag.TrustSig);
                    if (trustPack != null)
                    {
                        try
                        {
                            if (secCollection.Contains(signature.KeyId) && IsCertificationValid(signature, key))
                            {
                                return true;
                            }
                        }
                        catch (PgpException)
                        {
                            return false;
                        }
                    }
                }

            }

            return false;
        }

        private bool IsCertificationValid(PgpSignature signature, PgpPublicKey key)
        {
            // If the signer's public ring is not in the store, the certification cannot be checked
            // and counts as invalid.
            PgpPublicKeyRing signerRing = GetPublicKeyRing(signature.KeyId);
            if (signerRing == null)
            {
                return false;
            }
            PgpPublicKey signerKey = signerRing.GetPublicKey(signature.KeyId);
            if (signerKey == null)
            {
                return false;
            }
            // The certification counts if it verifies against any user id of the key. Verification
            // errors for one id are ignored, and the next id is tried.
            foreach (string userId in key.GetUserIds())
            {
                try
                {
                    signature.InitVerify(signerKey);
                    if (signature.VerifyCertification(userId, key))
                    {
                        return true;
                    }
                }
                catch (PgpException)
                {
                }
            }
            return false;
        }

        internal static PgpKeyRingGenerator CreateKeyRingGenerator(bool pgp6Compatible, int keySize, string userId,
            string keyAlgorithm, string password, string compressionTypes, string hashingAlgorithmTypes, string cipherTypes,
            long expirationAfterDays)
        {

            #region Key data parsing



            PgpKeyRingGenerator keyRingGenerator = null;

            string[] ciphers = cipherTypes.Split(new Char[]{','});
            IList sem = BaseLib.CreateArrayList();
            for (int i = 0; i < ciphers.Length; i++)
            {
                // An empty cipher string gives one empty element after Split. It is treated as "no
                // preferences" instead of an unknown name.
                if ((ciphers.Length == 1) && ("".Equals(ciphers[0])))
                {
                    break;
                }
                string _s = ciphers[i].Trim();

                if ("TRIPLE_DES".Equals(_s, StringComparison.InvariantCultureIgnoreCase))
                {
                    sem.Add(SymmetricKeyAlgorithmTag.TripleDes);
                }
                else if ("CAST5".Equals(_s, StringComparison.InvariantCultureIgnoreCase))
                {
                    sem.Add(SymmetricKeyAlgorithmTag.Cast5);
                }
                else if ("BLOWFISH".Equals(_s, StringComparison.InvariantCultureIgnoreCase))
                {
                    sem.Add(SymmetricKeyAlgorithmTag.Blowfish);
                }
                else if ("AES_128".Equals(_s, StringComparison.InvariantCultureIgnoreCase))
                {
                    sem.Add(SymmetricKeyAlgorithmTag.Aes128);
                }
                else if ("AES_192".Equals(_s, StringComparison.InvariantCultureIgnoreCase))
                {
                    sem.Add(SymmetricKeyAlgorithmTag.Aes192);
                }
                else if ("AES_256".Equals(_s, StringComparison.InvariantCultureIgnoreCase))
                {
                    sem.Add(SymmetricKeyAlgorithmTag.Aes256);
                }
                else if ("TWOFISH".Equals(_s, StringComparison.InvariantCultureIgnoreCase))
                {
                    sem.Add(SymmetricKeyAlgorithmTag.Twofish);
                }
                else if ("DES".Equals(_s, StringComparison.InvariantCultureIgnoreCase))
                {
                    sem.Add(SymmetricKeyAlgorithmTag.Des);
                }
                else if ("SAFER".Equals(_s, StringComparison.InvariantCultureIgnoreCase))
                {
                    sem.Add(SymmetricKeyAlgorithmTag.Safer);
                }
                else if ("IDEA".Equals(_s, StringComparison.InvariantCultureIgnoreCase))
                {
                    sem.Add(SymmetricKeyAlgorithmTag.Idea);
                }
                else
                {
                    // An unknown cipher name always throws ArgumentException, so generation stops
                    // before any key material is made.
                    GenerateKeyPairException("cipherTypes", _s, "TRIPLE_DES, CAST5, BLOWFISH, AES_128, AES_192, AES_256, TWOFISH, DES, SAFER");
                }
            }
            int[] pAlgos = new int[sem.Count];
            for (int i = 0; i < pAlgos.Length; i++)
            {
                pAlgos[i] = (int)sem[i];
            }

            string[] hashes = hashingAlgorithmTypes.Split(new Char[]{','});
            IList hem = BaseLib.CreateArrayList();


            // An empty hash or compression string gives an empty preference list. Any other entry
            // is passed to the PGPLib parser as is.
            if (!"".Equals(hashingAlgorithmTypes))
            {
                for (int i = 0; i < hashes.Length; i++)
                {
                    string s = hashes[i].Trim();

                    hem.Add(PGPLib.ParseHashAlgorithm(s));
                }
            }

            int[] hAlgos = new int[hem.Count];
            for (int i = 0; i < hAlgos.Length; i++)
            {
                hAlgos[i] = (int)hem[i];
            }

            string[] comps = compressionTypes.Split(new Char[]{','});


            IList cem = BaseLib.CreateArrayList();
            if (!"".Equals(compressionTypes))
            {
                for (int i = 0; i < comps.Length; i++)
                {
                    string _s = comps[i].Trim();

                    cem.Add(PGPLib.ParseCompressionAlgorithm(_s));
                }
            }

            int[] cAlgos = new int[cem.Count];
            for (int i = 0; i < cAlgos.Length; i++)
            {
                cAlgos[i] = (int)cem[i];
            }
            #endregion



            if (ELGAMAL.Equals(keyAlgorithm, StringComparison.InvariantCultureIgnoreCase) ||
                DSA.Equals(keyAlgorithm, StringComparison.InvariantCultureIgnoreCase))
            {
                DsaParametersGenerator dpg = new DsaParametersGenerator();

                // The DSA signing key always uses 1024-bit parameters with certainty 25, whatever
                // keySize is. keySize only sets the ElGamal subkey.
                dpg.Init(1024, 25, new SecureRandom());

                DsaKeyGenerationParameters dsaParams = new DsaKeyGenerationParameters(new SecureRandom(),
                    dpg.GenerateParameters());

                DsaKeyPairGenerator dsaKpg = new DsaKeyPairGenerator();

                dsaKpg.Init(dsaParams);


                AsymmetricCipherKeyPair signingKeypair = dsaKpg.GenerateKeyPair();

                ElGamalKeyGenerationParameters param = null;

                ElGamal ec = new ElGamal();
                // The ElGamal group comes from the project's own big-integer type. It is moved
                // into BouncyCastle numbers through a base-16 string. Entry [0][0] is used as the
                // prime and [0][1] as the generator.
                BigInteger[][] _p = ec.Generate(keySize);

                BigIntegerNet _g = new BigIntegerNet(_p[0][1].ToString(16), 16);
                BigIntegerNet _P = new BigIntegerNet(_p[0][0].ToString(16), 16);

                ElGamalParameters parameters = new ElGamalParameters(_P, _g);


                param = new ElGamalKeyGenerationParameters(new SecureRandom(),
                    parameters);

                ElGamalKeyPairGenerator elGamalKpg = new ElGamalKeyPairGenerator();
                elGamalKpg.Init(param);

                AsymmetricCipherKeyPair encryptionKeypair = elGamalKpg.GenerateKeyPair();

                PgpKeyPair signingKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.Dsa, signingKeypair, DateTime.UtcNow);
                PgpKeyPair encKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.ElGamalEncrypt, encryptionKeypair, DateTime.UtcNow);

                #region User Id signature


                PgpSignatureSubpacketGenerator signHashedGen = new PgpSignatureSubpacketGenerator();

                if (expirationAfterDays > 0)
                {
                    // The expiry is stored in seconds from creation. For example, 30 days gives 30
                    // × 86400 = 2,592,000. Zero or a negative value writes no expiry subpacket, so
                    // the key never expires.
                    signHashedGen.SetKeyExpirationTime(false, expirationAfterDays * 24 * 60 * 60);
                }

                if (!pgp6Compatible)
                {
                    // Flags 3 means certify other keys (1) plus sign data (2) on the primary key.
                    // PGP 6 compatible keys leave the flags out.
                    signHashedGen.SetKeyFlags(false, 3);
                }

                // The cipher preference list is written only when more than one cipher is given. A
                // single cipher leaves the subpacket out. The hash and compression lists use a
                // threshold of at least one here.
                if (pAlgos.Length > 1)
                {
                    signHashedGen.SetPreferredSymmetricAlgorithms(false, pAlgos);
                }
                if (hAlgos.Length > 0)
                {
                    signHashedGen.SetPreferredHashAlgorithms(false, hAlgos);
                }
                if (cAlgos.Length > 0)
                {
                    signHashedGen.SetPreferredCompressionAlgorithms(false, cAlgos);
                }
                signHashedGen.SetPrimaryUserId(false, true);
                #endregion

                // PGP 6 compatible keys are stored without encrypting the secret key. The password
                // is then not applied to them.
                bool encryptSecretKey = true;
                if (pgp6Compatible)
                {
                    encryptSecretKey = false;
                }
                // The secret keys are protected with CAST5 in the ElGamal/DSA and RSA branches,
                // and with AES-256 in the EC branch.
                keyRingGenerator = new PgpKeyRingGenerator(PgpSignature.DefaultCertification,
                    signingKeyPair, userId, SymmetricKeyAlgorithmTag.Cast5,
                    password.ToCharArray(), encryptSecretKey, signHashedGen.Generate(), null, new SecureRandom());

                #region Encryption subkey binding signature
                PgpSignatureSubpacketGenerator encHashedGen = new PgpSignatureSubpacketGenerator();

                if (!pgp6Compatible)
                {
                    // Flags 12 means encrypt communications (4) plus encrypt storage (8) for the
                    // ElGamal subkey. This one is marked critical, unlike the RSA and EC subkeys.
                    encHashedGen.SetKeyFlags(true, 12);
                }

                keyRingGenerator.AddSubKey(encKeyPair, encHashedGen.Generate(), null);
                #endregion
            }
            else if (RSA.Equals(keyAlgorithm, StringComparison.InvariantCultureIgnoreCase))
            {
                IAsymmetricCipherKeyPairGenerator rsaKpg = GeneratorUtilities.GetKeyPairGenerator(KeyStore.RSA);

                SecureRandom random = new SecureRandom();

                // Public exponent 65537 and prime certainty 25. Two separate key pairs are drawn
                // from this generator below: one to sign and one to encrypt.
                rsaKpg.Init(new RsaKeyGenerationParameters(BigIntegerNet.ValueOf(65537), new SecureRandom(), keySize, 25));

                #region User Id signature

                PgpSignatureSubpacketGenerator signHashedGen = new PgpSignatureSubpacketGenerator();

                if (expirationAfterDays > 0)
                {
                    signHashedGen.SetKeyExpirationTime(false, (expirationAfterDays * 24 * 60 * 60));
                }

                signHashedGen.SetKeyFlags(false, 3);

                if (pAlgos.Length > 1)
                {
                    signHashedGen.SetPreferredSymmetricAlgorithms(false, pAlgos);
                }
                // In the RSA and EC branches, every preference list needs at least two entries
                // before it is written.
                if (hAlgos.Length > 1)
                {
                    signHashedGen.SetPreferredHashAlgorithms(false, hAlgos);
                }
                if (cAlgos.Length > 1)
                {
                    signHashedGen.SetPreferredCompressionAlgorithms(false, cAlgos);
                }
                signHashedGen.SetPrimaryUserId(false, true);

                PgpSignatureSubpacketVector signHashedSubPackets = signHashedGen.Generate();
                #endregion

                AsymmetricCipherKeyPair sigPair = rsaKpg.GenerateKeyPair();
                AsymmetricCipherKeyPair encPair = rsaKpg.GenerateKeyPair();

                PgpKeyPair signingKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral,
                    sigPair, DateTime.UtcNow);

                PgpKeyPair encKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral,
                    encPair, DateTime.UtcNow);

                keyRingGenerator = new PgpKeyRingGenerator(PgpSignature.DefaultCertification,
                    signingKeyPair, userId, SymmetricKeyAlgorithmTag.Cast5,
                    password.ToCharArray(), true, signHashedSubPackets,
                    null, random);

                #region Encryption subkey binding signature
                PgpSignatureSubpacketGenerator encryptHashedGen = new PgpSignatureSubpacketGenerator();

                encryptHashedGen.SetKeyFlags(false, 12);


                keyRingGenerator.AddSubKey(encKeyPair, encryptHashedGen.Generate(), null);
                #endregion
            }
            else if (EC.Equals(keyAlgorithm, StringComparison.InvariantCultureIgnoreCase))
            {
                IAsymmetricCipherKeyPairGenerator ellipticKpg = GeneratorUtilities.GetKeyPairGenerator(KeyStore.EC);
                SecureRandom random = new SecureRandom();

                DerObjectIdentifier curveOid = NistNamedCurves.GetOid("P-256");

                // The key size chooses the NIST curve. Any size up to 256 gives P-256, sizes from
                // 257 to 520 give P-384, and 521 or more gives P-521. For example, 300 selects
                // P-384.
                if (keySize > 256 && keySize < 521)
                {
                    curveOid = NistNamedCurves.GetOid("P-384");
                }
                else if (keySize >= 521)
                {
                    curveOid = NistNamedCurves.GetOid("P-521");
                }

                ellipticKpg.Init(new ECKeyGenerationParameters(curveOid, random));

                #region User Id signature

                PgpSignatureSubpacketGenerator signHashedGen = new PgpSignatureSubpacketGenerator();

                if (expirationAfterDays > 0)
                {
                    signHashedGen.SetKeyExpirationTime(false, (expirationAfterDays * 24 * 60 * 60));
                }

                signHashedGen.SetKeyFlags(false, 3);

                if (pAlgos.Length > 1)
                {
                    signHashedGen.SetPreferredSymmetricAlgorithms(false, pAlgos);
                }
                if (hAlgos.Length > 1)
                {
                    signHashedGen.SetPreferredHashAlgorithms(false, hAlgos);
                }
                if (cAlgos.Length > 1)
                {
                    signHashedGen.SetPreferredCompressionAlgorithms(false, cAlgos);
                }
                signHashedGen.SetPrimaryUserId(false, true);

                PgpSignatureSubpacketVector signHashedSubPackets = signHashedGen.Generate();
                #endregion

                AsymmetricCipherKeyPair sigPair = ellipticKpg.GenerateKeyPair();
                AsymmetricCipherKeyPair _encPair = ellipticKpg.GenerateKeyPair();

                // transform the encryption key pair into an ECDH key pair
                ECPrivateKeyParameters ecPriv = (ECPrivateKeyParameters)_encPair.Private;
                // The second EC pair is rewrapped as an ECDH private key with SHA-384 as the KDF
                // hash and AES-256 as the key-wrap cipher. Those parameters then go into the
                // encryption subkey packet.
                ECDHPrivateKeyParameters ecdhPriv = new ECDHPrivateKeyParameters(EC, ecPriv.D, ecPriv.PublicKeyParamSet,
                    (int)HashAlgorithmTag.Sha384, (int)SymmetricKeyAlgorithmTag.Aes256, new byte[]{});

                AsymmetricCipherKeyPair encPair = new AsymmetricCipherKeyPair(_encPair.Public, ecdhPriv);

                PgpKeyPair signingKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.ECDsa, sigPair, DateTime.UtcNow);

                PgpKeyPair encKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.EC, encPair, DateTime.UtcNow);

                keyRingGenerator = new PgpKeyRingGenerator(PgpSignature.DefaultCertification,
                    signingKeyPair, userId, SymmetricKeyAlgorithmTag.Aes256,
                    password.ToCharArray(), true, signHashedSubPackets,
                    null, random);

                #region Encryption subkey binding signature
                PgpSignatureSubpacketGenerator encryptHashedGen = new PgpSignatureSubpacketGenerator();

                encryptHashedGen.SetKeyFlags(false, 12);


                keyRingGenerator.AddSubKey(encKeyPair, encryptHashedGen.Generate(), null);
                #endregion
            }
            else
            {
                GenerateKeyPairException("keyAlgorithm", keyAlgorithm, "RSA, ELGAMAL, EC");
            }
            return keyRingGenerator;
        }

        /// <param name="out">output stream to store the data to</param>
        /// <param name="password">password to encrypt the data with</param>
        private void Store(Stream @out, string password)
        {
            // Use AES 256 encryption for PGP message
            PgpEncryptedDataGenerator encGen =
                new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, true);

            try
            {
                // The store is encrypted with AES-256 under the store password, with integrity
                // protection, as LoadFromStreamInternal requires.
                encGen.AddMethod(password.ToCharArray());

                // The 1024-byte buffer makes the output use partial-length packets, so the total
                // size does not need to be known up front.
                using (Stream output = encGen.Open(@out, new byte[1024]))
                {
                    WriteCollection(output, "pubring.gpg", pubModifiedDate, GetPublicKeysData());
                    WriteCollection(output, "secring.gpg", secModifiedDate, GetSecretKeysData());
                }

            }
            catch (PgpException e)
            {
                throw new IOException("unable to store data: " + e);
            }
        }

        private void Copy(FileInfo from, FileInfo to)
        {
            using (Stream input = from.OpenRead())
            {
                using (Stream output = System.IO.File.Create(to.FullName))
                {
                    BaseLib.PipeAll(input, output);
                }
            }
        }

        #region key store modify

        internal void ReplacePublicKeyRing(PgpPublicKeyRing pubRing)
        {
            bool foundKeyRing = false;
            long keyID = pubRing.GetPublicKey().KeyId;
            PgpPublicKeyRing oldRing = GetPublicKeyRing(keyID);
            KeyPairInformation info = new KeyPairInformation();
            if (pubCollection.Contains(keyID))
            {
                foundKeyRing = true;
                // The ring is removed by its primary key id and the new ring is added. The pair
                // entry is replaced with a new object holding the new ring.
                pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pubRing);

                pubCollection = PgpPublicKeyRingBundle.AddPublicKeyRing(pubCollection, pubRing);
                info.PublicRing = pubRing;

                keys[pubRing.GetPublicKey().KeyId] = info;
            }

            if (secCollection.Contains(keyID))
            {
                foundKeyRing = true;

                PgpSecretKeyRing secRing = secCollection.GetSecretKeyRing(keyID);
                // The secret ring receives the new public keys, so certifications and user-id
                // changes stay in step between the two bundles.
                secRing = PgpSecretKeyRing.ReplacePublicKeys(secRing, pubRing);

                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secRing);

                secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secRing);

                info.PublicRing = pubRing;
                info.PrivateRing = secRing;
                keys[pubRing.GetPublicKey().KeyId] = info;
            }

            // Throws if neither bundle holds the ring's key id. In that case nothing has been
            // changed.
            if (!foundKeyRing)
            {
                throw new PgpException("unknown key ring in replace");
            }

            if (oldRing != null)
            {
                foreach (PgpPublicKey oldKey in oldRing.GetPublicKeys())
                {
                    On_RemovePublicKey(oldKey);
                }
            }
            On_AddPublicKey(pubRing);

            if (autoSave)
            {
                Save();
            }
        }
        #endregion

        #region String representation
        /// <summary>
        /// Maps algorithm ids to display names. ElGamal, DSA and Diffie-Hellman all show as
        /// "DH/DSS".
        /// </summary>
        internal static string GetAlgorithm(PublicKeyAlgorithmTag algId)
        {
            switch (algId)
            {
                case PublicKeyAlgorithmTag.RsaGeneral:
                    return KeyStore.RSA;
                case PublicKeyAlgorithmTag.RsaEncrypt:
                    return KeyStore.RSA;
                case PublicKeyAlgorithmTag.RsaSign:
                    return KeyStore.RSA;
                case PublicKeyAlgorithmTag.ElGamalEncrypt:
                    return "DH/DSS";
                case PublicKeyAlgorithmTag.Dsa:
                    return "DH/DSS";
                case PublicKeyAlgorithmTag.EC:
                    return KeyStore.EC;
                case PublicKeyAlgorithmTag.ECDsa:
                    return KeyStore.EC;
                case PublicKeyAlgorithmTag.ElGamalGeneral:
                    return "DH/DSS";
                case PublicKeyAlgorithmTag.DiffieHellman:
                    return "DH/DSS";
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// Unknown ids throw here, while GetAlgorithm returns "unknown".
        /// </summary>
        internal static KeyAlgorithm GetAlgorithmType(PublicKeyAlgorithmTag algId)
        {
            switch (algId)
            {
                case PublicKeyAlgorithmTag.RsaGeneral:
                    return KeyAlgorithm.RSA;
                case PublicKeyAlgorithmTag.RsaEncrypt:
                    return KeyAlgorithm.RSA;
                case PublicKeyAlgorithmTag.RsaSign:
                    return KeyAlgorithm.RSA;
                case PublicKeyAlgorithmTag.ElGamalEncrypt:
                    return KeyAlgorithm.ELGAMAL;
                case PublicKeyAlgorithmTag.Dsa:
                    return KeyAlgorithm.ELGAMAL;
                case PublicKeyAlgorithmTag.EC:
                    return KeyAlgorithm.EC;
                case PublicKeyAlgorithmTag.ECDsa:
                    return KeyAlgorithm.EC;
                case PublicKeyAlgorithmTag.ElGamalGeneral:
                    return KeyAlgorithm.ELGAMAL;
                case PublicKeyAlgorithmTag.DiffieHellman:
                    return KeyAlgorithm.ELGAMAL;
                default:
                    throw new ArgumentException("unknown algorithm :" + algId);
            }
        }

        /// <summary>
        /// Joins the enum names with commas and no spaces. For example, [ZIP, BZIP2] gives
        /// "ZIP,BZIP2". An empty array gives an empty string.
        /// </summary>
        internal static string ToString(CompressionAlgorithm[] compressionTypes)
        {
            System.Text.StringBuilder buff = new System.Text.StringBuilder();
            for (int i = 0; i < compressionTypes.Length; i++)
            {
                buff.Append(compressionTypes[i].ToString());
                if (i < compressionTypes.Length - 1)
                {
                    buff.Append(",");
                }
            }
            return buff.ToString();
        }

        internal static string ToString(HashAlgorithm[] hashTypes)
        {
            System.Text.StringBuilder buff = new System.Text.StringBuilder();
            for (int i = 0; i < hashTypes.Length; i++)
            {
                buff.Append(hashTypes[i].ToString());
                if (i < hashTypes.Length - 1)
                {
                    buff.Append(",");
                }
            }
            return buff.ToString();
        }

        internal static string ToString(CypherAlgorithm[] types)
        {
            System.Text.StringBuilder buff = new System.Text.StringBuilder();
            for (int i = 0; i < types.Length; i++)
            {
                buff.Append(types[i].ToString());
                if (i < types.Length - 1)
                {
                    buff.Append(",");
                }
            }
            return buff.ToString();
        }
        #endregion

        internal void AddSecretKeyRing(PgpSecretKeyRing secRing)
        {
            secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secRing);
        }

        internal PgpPublicKeyRing FindPublicKeyRing(string userID)
        {
            ICollection pubRings = GetPublicKeyRingCollection(userID);
            if (pubRings.Count >= 1)
            {
                IEnumerator iter = pubRings.GetEnumerator();
                iter.MoveNext();
                return (PgpPublicKeyRing)iter.Current;
            }


            if (regexHex.IsMatch(userID))
            {
                string hex = normalizeHexId(userID);

                // This path returns a copy parsed from the ring's encoding, not the bundle's own
                // object.
                return new PgpPublicKeyRing(GetPublicKeyWithKeyId(GetKeyIdForKeyIdHex(hex)));
            }

            throw new WrongPublicKeyException("no key found for userID: " + userID);
        }

        internal PgpPublicKeyRing FindPublicKeyRing(long keyId)
        {
            PgpPublicKeyRing pubRing = GetPublicKeyRing(keyId);
            if (pubRing == null)
            {
                throw new WrongPublicKeyException("No public key found matching keyID: " + keyId);
            }
            return pubRing;
        }

        /// <summary>
        /// Method that returns a collection of all public any key rings that match the user id (userID)
        /// </summary>
        internal ICollection GetPublicKeyRingCollection(string userID)
        {
            try
            {
                IList pubRings = BaseLib.CreateArrayList();
                IList added = BaseLib.CreateArrayList();

                foreach (PgpPublicKeyRing ppkr in pubCollection.GetKeyRings(userID, partialMatch))
                {
                    added.Add(ppkr.GetPublicKey().KeyId);
                    pubRings.Add(ppkr);
                }
                // Secret rings with no public ring in the store are returned as public rings
                // rebuilt from their embedded public keys. Rings already found in the public
                // bundle are not added twice.
                foreach (PgpSecretKeyRing psec in secCollection.GetKeyRings(userID, partialMatch))
                {
                    if (!added.Contains(psec.GetPublicKey().KeyId))
                    {
                        MemoryStream pub = new MemoryStream();
                        foreach (PgpSecretKey subkey in psec.GetSecretKeys())
                        {
                            pub.Write(subkey.PublicKey.GetEncoded(), 0, subkey.PublicKey.GetEncoded().Length);
                        }

                        pubRings.Add(new PgpPublicKeyRing(pub.ToArray()));
                    }
                }
                // The hex-id lookup is used only when no user id matched.
                if (pubRings.Count == 0 && regexHex.IsMatch(userID))
                {
                    string hex = normalizeHexId(userID);
                    PgpPublicKeyRing pubRing = GetPublicKeyRing(GetKeyIdForKeyIdHex(hex));
                    if (pubRing != null)
                    {
                        pubRings.Add(pubRing);
                    }
                }

                return pubRings;
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException("unexpected exception on extraction: " + ex);
            }
            catch (PgpException ex)
            {
                throw new InvalidOperationException("unexpected exception: " + ex);
            }
        }

        internal PgpPublicKeyRing GetPublicKeyRing(long keyID)
        {
            try
            {
                // Any key id in the ring, subkeys included, finds the ring. Secret-only keys
                // return a public ring built on the spot that is not stored in the bundle.
                if (pubCollection.GetPublicKey(keyID) != null)
                {
                    return pubCollection.GetPublicKeyRing(keyID);
                }
                else if (secCollection.GetSecretKey(keyID) != null)
                {
                    MemoryStream bOut = new MemoryStream();

                    foreach (PgpSecretKey subkey in secCollection.GetSecretKeyRing(keyID).GetSecretKeys())
                    {
                        bOut.Write(subkey.PublicKey.GetEncoded(), 0, subkey.PublicKey.GetEncoded().Length);
                    }

                    return new PgpPublicKeyRing(bOut.ToArray());
                }
                return null;
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException("unexpected exception on extraction: " + ex);
            }
            catch (PgpException ex)
            {
                throw new InvalidOperationException("unexpected exception: " + ex);
            }
        }
        #endregion

        #region Secret keys
        /// <param name="userId">User Id</param>
        /// <returns>A secret key ring encoded in this byte array</returns>
        public byte[] GetSecretKeysWithUserId(string userId)
        {
            PgpSecretKeyRing secRing = FindSecretKeyRing(userId);

            return secRing.GetEncoded();
        }

        internal PgpSecretKeyRing FindSecretKeyRing(string userId)
        {
            ICollection pubRings = GetSecretKeyRingCollection(userId);
            if (pubRings.Count >= 1)
            {
                IEnumerator iter = pubRings.GetEnumerator();
                iter.MoveNext();
                return (PgpSecretKeyRing)iter.Current;
            }


            if (regexHex.IsMatch(userId))
            {
                string hex = normalizeHexId(userId);

                return new PgpSecretKeyRing(GetSecretKeyWithKeyId(GetKeyIdForKeyIdHex(hex)));
            }
            throw new WrongPrivateKeyException("no key found for userID: " + userId);
        }

        /// <summary>
        /// Exports the private key in binary format.
        /// </summary>
        /// <param name="keyId">Id of the key</param>
        /// <returns>The private key data</returns>
        /// <exception cref="WrongPrivateKeyException">When no key with keyId is found in the keystore</exception>
        public byte[] GetSecretKeyWithKeyId(long keyId)
        {
            PgpSecretKeyRing secRing = FindSecretKeyRing(keyId);

            return secRing.GetEncoded();
        }

        internal PgpSecretKeyRing FindSecretKeyRing(long keyId)
        {
            PgpSecretKeyRing secRing = GetSecretKeyRing(keyId);

            if (secRing == null)
            {
                throw new WrongPrivateKeyException("no key found with keyID: " + keyId);
            }
            return secRing;
        }

        private ICollection GetSecretKeyRingCollection(string userID)
        {
            IList pubRings = BaseLib.CreateArrayList();

            foreach (PgpSecretKeyRing ppkr in secCollection.GetKeyRings(userID, partialMatch))
            {
                pubRings.Add(ppkr);
            }
            if (pubRings.Count == 0 && regexHex.IsMatch(userID))
            {
                string hex = normalizeHexId(userID);
                PgpSecretKeyRing secRing = GetSecretKeyRing(GetKeyIdForKeyIdHex(hex));
                if (secRing != null)
                {
                    pubRings.Add(secRing);
                }
            }

            return pubRings;
        }

        private PgpSecretKeyRing GetSecretKeyRing(long keyID)
        {
            try
            {
                return secCollection.GetSecretKeyRing(keyID);
            }
            catch (PgpException ex)
            {
                // BouncyCastle reports a duplicate or bad key id as PgpException. It is turned
                // into WrongPrivateKeyException here. A plain missing key returns null.
                throw new WrongPrivateKeyException(ex.Message, ex);
            }
        }
        #endregion

        #region Key construction
        /// <summary>
        /// Method to add a new subkey for signing in the key ring
        /// </summary>
        /// <param name="ringGen"></param>
        /// <param name="sigKeyPair"></param>
        /// <param name="masterPair"></param>
        /// <exception cref="PgpException"></exception>
        private void AddSigningSubkey(PgpKeyRingGenerator ringGen, PgpKeyPair sigKeyPair, PgpKeyPair masterPair)
        {
            // add sign only subkey

            PgpSignatureSubpacketGenerator subkeyGen = new PgpSignatureSubpacketGenerator();

            // Flag for a signing-only subkey. The signature generator made below is not passed to
            // AddSubKey.
            subkeyGen.SetKeyFlags(false, KeyFlags.SignData);

            PgpSignatureGenerator certificationSignatureGen = null;

            certificationSignatureGen = new PgpSignatureGenerator(sigKeyPair.PublicKey.Algorithm, HashAlgorithmTag.Sha1);

            certificationSignatureGen.InitSign(PgpSignature.PrimaryKeyBinding, sigKeyPair.PrivateKey);

            ringGen.AddSubKey(sigKeyPair, subkeyGen.Generate(), null);
        }

        /// <summary>
        /// Method to add a new subkey for encryption in the key ring
        /// </summary>
        /// <param name="ringGen"></param>
        /// <param name="encKeyPair"></param>
        private void AddEncryptionSubkey(PgpKeyRingGenerator ringGen, PgpKeyPair encKeyPair)
        {
            // add encryption subkey
            PgpSignatureSubpacketGenerator subkeyGen = new PgpSignatureSubpacketGenerator();

            subkeyGen.SetKeyFlags(false, KeyFlags.EncryptCommunications | KeyFlags.EncryptStorage);


            ringGen.AddSubKey(encKeyPair, subkeyGen.Generate(), null);
        }

        /// <summary>
        /// Imports the keys from the stream.
        /// </summary>
        /// <param name="keyStream"></param>
        /// <returns></returns>
        internal KeyPairInformation[] ImportKeyStream(Stream keyStream, string password)
        {
            IDictionary obtainedDictionary = BaseLib.CreateHashtable();
            IList keys = loadKeyStream(keyStream, password);

            foreach (object key in keys)
            {
                if (key is PgpPublicKeyRing)
                {
                    PgpPublicKeyRing publicRing = (PgpPublicKeyRing)key;
                    // Each ring goes through the single-key importers. Those save on their own
                    // when autoSave is on, so a large import writes the store once per ring and
                    // once more at the end.
                    KeyPairInformation pair = ImportPublicKey(new MemoryStream(publicRing.GetEncoded()));
                    // Rings with the same key id collapse into one result entry.
                    obtainedDictionary[pair.KeyId] = pair;
                }
                else if (key is PgpSecretKeyRing)
                {
                    PgpSecretKeyRing secretRing = (PgpSecretKeyRing)key;
                    KeyPairInformation pair = ImportPrivateKey(new MemoryStream(secretRing.GetEncoded()));
                    obtainedDictionary[pair.KeyId] = pair;
                }
            }

            if (autoSave)
            {
                Save();
            }

            return BaseLib.ToArray<KeyPairInformation>(obtainedDictionary.Values);
        }

        protected virtual IList loadKeyFile(string keyFile, string password)
        {
            // The file is opened with shared read and write access, so a key file that another
            // program holds open can still be read.
            using (Stream stream = new FileStream(keyFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                return loadKeyStream(stream, password);
            }
        }

        /// <summary>
        /// Loads the keys from this stream with this password. No changes made to the underlying key stores.
        /// </summary>
        /// <param name="keyStream"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        private IList loadKeyStream(Stream keyStream, string password)
        {
            // A stream that cannot seek is copied into memory first. The loader rewinds to
            // position 0 up to twice to retry the data as an X.509 certificate. A seekable stream
            // is used as is, so reading always starts from position 0, not from its current
            // position.
            Stream _inStr = new MemoryStream();
            if (keyStream.CanSeek)
            {
                _inStr = keyStream;
            }
            else
            {
                BaseLib.PipeAll(keyStream, _inStr);
            }
            _inStr.Position = 0;
            keyStream = _inStr;

            IList ret = BaseLib.CreateArrayList();

            bool mustStop = false;

            // GnuPG backup-key clutter is stripped before decoding, so that the packet factory
            // does not stop on it.
            Stream sin = BaseLib.CleanGnuPGBackupKeys(keyStream);

            sin = PgpUtilities.GetDecoderStream(sin);

            if (sin is ArmoredInputStream)
            {
                ArmoredInputStream ais = (ArmoredInputStream)sin;

                // An armored file may hold several armor blocks, for example a public block
                // followed by a private block. Each block is read in turn until the armored stream
                // reports its end.
                while (!ais.IsEndOfStream())
                {
                    IList list = loadKeysFromStream(ais, password, out mustStop);

                    foreach (object o in list) ret.Add(o);

                    // Stops when an unknown key packet ended the previous block. The keys gathered
                    // so far are kept.
                    if (mustStop) break;
                }
            }
            else
            {
                ret = loadKeysFromStream(sin, password, out mustStop);
            }

            // When no OpenPGP keys were found, the same bytes are tried as an X.509 certificate. A
            // CertificateException means "not a certificate", and the next fallback is tried.
            if (ret.Count == 0)
            {

                keyStream.Position = 0;

                sin = keyStream;
                try
                {
                    return LoadKeysFromX509Stream(keyStream, password);

                }
                catch (CertificateException ignore)
                {
                }
            }
            // The last fallback reads the data as a certificate with a private key, using the
            // given password. IO and cast failures just mean "not this format", and the empty list
            // is returned.
            if (ret.Count == 0)
            {
                keyStream.Position = 0;

                sin = keyStream;
                try
                {
                    
                    //try with certificates
                    PgpSecretKeyRingBundle secRingBundle = BaseLib.CreatePgpSecretKeyRingBundleFromX509(sin, password);
                    if (secRingBundle != null)
                    {
                        foreach (PgpSecretKeyRing secRing in secRingBundle.GetKeyRings())
                        {
                            ret.Add(secRing);
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (InvalidCastException) { }
            }

            return ret;
        }

        //Load from X509 certificate
        private IList LoadKeysFromX509Stream(Stream stream, string password)
        {
            IList ret = BaseLib.CreateArrayList();
            X509CertificateParser cf = new X509CertificateParser();
            X509Certificate cert = cf.ReadCertificate(stream);
            if (cert == null)
            {
                throw new CertificateException();
            }

            AsymmetricKeyParameter pubKeyRing = cert.GetPublicKey();
            if (pubKeyRing is RsaKeyParameters)
            {

                PgpPublicKey pubkey = new PgpPublicKey(PublicKeyAlgorithmTag.RsaGeneral, pubKeyRing, cert.NotBefore);
                string alias = BaseLib.CreateAliasFromX509Name(cert.SubjectDN);

                // A fresh DSA key becomes the certifying primary key. The certificate's RSA public
                // key is attached as the subkey.
                DsaParametersGenerator dpg = new DsaParametersGenerator();

                dpg.Init(1024, 25, new SecureRandom());

                DsaKeyGenerationParameters dsaParams = new DsaKeyGenerationParameters(new SecureRandom(),
                    dpg.GenerateParameters());

                DsaKeyPairGenerator dsaKpg = new DsaKeyPairGenerator();

                dsaKpg.Init(dsaParams);

                AsymmetricCipherKeyPair signingKeypair = dsaKpg.GenerateKeyPair();

                PgpKeyPair signingKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.Dsa, signingKeypair, DateTime.UtcNow);

                PgpSignatureSubpacketGenerator hashedGen = new PgpSignatureSubpacketGenerator();
                DateTime notAfter = cert.NotAfter;
                TimeSpan diff = notAfter.Subtract(DateTime.Now);

                // The key expires when the certificate does. The value is the whole number of
                // seconds from now until NotAfter.
                hashedGen.SetKeyExpirationTime(false, (long)diff.TotalSeconds);



                byte[] certEnc = cert.GetEncoded();

                // The notation encoding is ASCII
                hashedGen.SetNotationData(false, false, "x509certificate@calvoria.com", BaseLib.UTF8GetString(certEnc));


                hashedGen.SetKeyFlags(false, KeyFlags.CertifyOther);

                hashedGen.SetPrimaryUserId(false, true);

                bool encryptSecretKey = true;









                PgpKeyRingGenerator keyRingGen =
                    new PgpKeyRingGenerator(PgpSignature.DefaultCertification,
                        signingKeyPair, alias, SymmetricKeyAlgorithmTag.Cast5,
                        "dummy password".ToCharArray(), encryptSecretKey, hashedGen.Generate(), null, new SecureRandom());

                #region Encryption subkey binding signature



                AsymmetricKeyParameter sec = new RsaPrivateCrtKeyParameters(
                    new BigIntegerNet("1"),
                    new BigIntegerNet("1"),
                    new BigIntegerNet("1"),
                    new BigIntegerNet("2"),
                    new BigIntegerNet("3"),
                    new BigIntegerNet("1"),
                    new BigIntegerNet("1"),
                    new BigIntegerNet("1"));

                PgpKeyPair encKeyPair = new PgpKeyPair(pubkey, new PgpPrivateKey(sec, pubkey.KeyId));

                PgpSignatureSubpacketGenerator encHashedGen = new PgpSignatureSubpacketGenerator();

                encHashedGen.SetKeyFlags(true, KeyFlags.SignData | KeyFlags.EncryptCommunications | KeyFlags.EncryptStorage);


                keyRingGen.AddSubKey(encKeyPair, encHashedGen.Generate(), null);
                #endregion


                // The secret ring is generated but dropped. Only the public ring is returned, so
                // an imported certificate gives a public key only.
                keyRingGen.GenerateSecretKeyRing();
                PgpPublicKeyRing pubRing = keyRingGen.GeneratePublicKeyRing();

                ret.Add(pubRing);
                return ret;
            }

            throw new CertificateException("No X.509 RSA key found");
        }
        #endregion

        #region Key store on event handling
        private KeyPairInformation On_AddPublicKey(PgpPublicKeyRing pubRing)
        {
            KeyPairInformation info = (KeyPairInformation)keys[pubRing.GetPublicKey().KeyId];

            if (info == null)
            {
                info = new KeyPairInformation();
                keys.Add(pubRing.GetPublicKey().KeyId, info);
            }

            info.PublicRing = pubRing;
            foreach (PgpPublicKey keyFromCollection in pubRing.GetPublicKeys())
            {
                // Every user id of every key in the ring points back to that key's id, with no
                // duplicates. This is the table behind GetKeyIdForUserId.
                foreach (string userId in keyFromCollection.GetUserIds())
                {
                    if (userIds[userId] == null)
                    {
                        IList _user = BaseLib.CreateArrayList();
                        _user.Add(keyFromCollection.KeyId);
                        userIds.Add(userId, _user);
                    }
                    else
                    {
                        IList _user = (IList)userIds[userId];
                        if (!_user.Contains(keyFromCollection.KeyId))
                        {
                            _user.Add(keyFromCollection.KeyId);
                        }
                    }
                }
                // Each key, subkeys included, is indexed by its hex id. The same short id can map
                // to several key ids, and GetKeyIdForKeyIdHex returns the first one.
                string hex = KeyPairInformation.KeyIdToHex(keyFromCollection.KeyId);
                if (keyHexIds[hex] == null)
                {
                    IList _user = BaseLib.CreateArrayList();
                    _user.Add(keyFromCollection.KeyId);
                    keyHexIds.Add(hex, _user);
                }
                else
                {
                    IList _user = (IList)keyHexIds[hex];
                    if (!_user.Contains(keyFromCollection.KeyId))
                    {
                        _user.Add(keyFromCollection.KeyId);
                    }
                }
            }

            return info;
        }

        private void On_RemovePublicKey(PgpPublicKey key)
        {
            foreach (string userId in key.GetUserIds())
            {
                IList _user = (IList)userIds[userId];
                if (_user != null)
                {
                    for (int i = 0; i < _user.Count; i++)
                    {
                        if (((long)_user[i]) == key.KeyId)
                        {
                            _user.RemoveAt(i);
                            i--;
                        }
                        // Removing an entry moves the rest left, so i steps back one to avoid
                        // skipping the next entry. When the list becomes empty, the whole user id
                        // entry is dropped.
                        if (_user.Count == 0)
                        {
                            userIds.Remove(userId);
                        }
                    }
                }
            }
            string hex = KeyPairInformation.KeyIdToHex(key.KeyId);
            IList _id = (IList)keyHexIds[hex];
            if (_id != null)
            {
                for (int i = 0; i < _id.Count; i++)
                {
                    if (((long)_id[i]) == key.KeyId)
                    {
                        _id.RemoveAt(i);
                        i--;
                    }
                    if (_id.Count == 0)
                    {
                        keyHexIds.Remove(hex);
                    }
                }
            }
        }

        private void On_RemovePublicRing(PgpPublicKeyRing pubRing)
        {
            keys.Remove(pubRing.GetPublicKey().KeyId);

            foreach (PgpPublicKey key in pubRing.GetPublicKeys())
            {
                On_RemovePublicKey(key);
            }
        }

        private void On_RemoveSecretRing(PgpSecretKeyRing secRing)
        {
            bool removeKeyInfo = false;

            foreach (PgpSecretKey secKey in secRing.GetSecretKeys())
            {
                // A secret subkey with no public ring in the store was indexed from the secret
                // ring alone. Its user-id and hex-id entries go, and so does the pair entry.
                if (!pubCollection.Contains(secKey.KeyId))
                {
                    removeKeyInfo = true;
                    On_RemovePublicKey(secKey.PublicKey);
                }
            }
            if (removeKeyInfo)
            {
                keys.Remove(secRing.GetPublicKey().KeyId);
            }
            else
            {
                // When a public ring remains, the pair entry stays and only loses its secret half.
                // This assumes the entry exists.
                KeyPairInformation info = (KeyPairInformation)keys[secRing.GetPublicKey().KeyId];
                info.PrivateRing = null;
            }
        }

        internal void On_LoadKeys()
        {
            // The three lookup tables are cleared and rebuilt from the bundles, so they always
            // match what was just loaded.
            keys.Clear();
            keyHexIds.Clear();
            userIds.Clear();
            foreach (PgpPublicKeyRing pubRing in pubCollection.GetKeyRings())
            {
                On_AddPublicKey(pubRing);
            }
            foreach (PgpSecretKeyRing secRing in secCollection.GetKeyRings())
            {
                KeyPairInformation info = null;
                // A secret ring with no matching public ring gets one built from its embedded
                // public keys. It is then indexed like any imported public key.
                if (!keys.Contains(secRing.GetPublicKey().KeyId))
                {
                    IList pubKeys = BaseLib.CreateArrayList();
                    foreach (PgpSecretKey sec in secRing.GetSecretKeys())
                    {
                        if (sec.PublicKey != null)
                        {
                            pubKeys.Add(sec.PublicKey);
                        }
                    }
                    MemoryStream certBuilder = new MemoryStream();
                    foreach (PgpPublicKey pk in pubKeys)
                    {
                        try
                        {
                            pk.Encode(certBuilder);
                        }
                        catch (IOException ex)
                        {

                            throw new PGPException(ex.Message, ex);
                        }
                    }
                    PgpPublicKeyRing pubring = null;
                    try
                    {
                        pubring = new PgpPublicKeyRing(certBuilder.ToArray());
                    }
                    catch (IOException ex)
                    {

                        throw new PGPException(ex.Message, ex);
                    }
                    info = new KeyPairInformation();
                    info.PublicRing = pubring;

                    keys.Add(secRing.GetPublicKey().KeyId, info);

                    On_AddPublicKey(pubring);
                }
                else
                {
                    info = (KeyPairInformation)keys[secRing.GetPublicKey().KeyId];
                }

                info.PrivateRing = secRing;
            }
        }
        #endregion

        internal IList loadKeysFromStream(Stream inStream, string password, out bool mustStop)
        {
            mustStop = false;
            IList ret = BaseLib.CreateArrayList();
            try
            {
                // LoadingKey is set on this factory, which parses key data.
                PgpObjectFactory2 pgpFact = new PgpObjectFactory2(inStream);
                pgpFact.LoadingKey = true;

                object o = pgpFact.NextPgpObject();

                while (o != null)
                {
                    if (o is PgpPublicKeyRing)
                    {
                        PgpPublicKeyRing pubRing = (PgpPublicKeyRing)o;
                        ret.Add(pubRing);
                    }
                    else if (o is PgpSecretKeyRing)
                    {
                        PgpSecretKeyRing secRing = (PgpSecretKeyRing)o;
                        // A null password means "do not check". Otherwise one wrong password
                        // rejects the whole stream with WrongPasswordException, even if earlier
                        // rings were fine.
                        if ((password == null) || (IsKeyPasswordConfirmed(secRing, password.ToCharArray())))
                        {

                            ret.Add(secRing);
                        }
                        else
                        {
                            throw new WrongPasswordException("Secret key password is incorrect.");
                        }
                    }
                    else if (!(o is PgpExperimental))
                    {
                        throw new PgpException("Unexpected object found in stream: " + o.GetType().FullName);
                    }

                    o = pgpFact.NextPgpObject();

                }
            }
            catch (UnknownKeyPacketsException)
            {
                mustStop = true;
            }
            return ret;
        }

        internal KeyPairInformation[] parseAndImportKeyStream(Stream inStream, string password, out bool mustStop)
        {
            mustStop = false;

            IList importedKeys = BaseLib.CreateArrayList();


            PgpObjectFactory2 pgpFact = new PgpObjectFactory2(inStream);
            pgpFact.LoadingKey = true;
            try
            {
                object o = pgpFact.NextPgpObject();

                while (o != null)
                {
                    if (o is PgpPublicKeyRing)
                    {
                        PgpPublicKeyRing pubRing = (PgpPublicKeyRing)o;

                        // delete old keyring and insert a new one
                        if (pubCollection.Contains(pubRing.GetPublicKey().KeyId))
                        {
                            pubCollection = PgpPublicKeyRingBundle.RemovePublicKeyRing(pubCollection, pubRing);
                        }
                        pubCollection = PgpPublicKeyRingBundle.AddPublicKeyRing(pubCollection, pubRing);

                        On_AddPublicKey(pubRing);

                        KeyPairInformation info = new KeyPairInformation();

                        if (keys.Contains(pubRing.GetPublicKey().KeyId))
                        {
                            info = (KeyPairInformation)keys[pubRing.GetPublicKey().KeyId];
                            info.PublicRing = pubRing;
                        }
                        else
                        {
                            info.PublicRing = pubRing;
                            keys.Add(pubRing.GetPublicKey().KeyId, info);
                        }

                        importedKeys.Add(info);
                    }
                    else if (o is PgpSecretKeyRing)
                    {
                        PgpSecretKeyRing secRing = (PgpSecretKeyRing)o;

                        if ((password == null) || (IsKeyPasswordConfirmed(secRing, password.ToCharArray())))
                        {
                            // delete old keyring and insert a new one
                            if (secCollection.Contains(secRing.GetPublicKey().KeyId))
                            {
                                secCollection = PgpSecretKeyRingBundle.RemoveSecretKeyRing(secCollection, secRing);
                            }
                            secCollection = PgpSecretKeyRingBundle.AddSecretKeyRing(secCollection, secRing);

                            // Only the primary public key is taken from the secret ring here.
                            // Subkeys are left out of the synthesized public ring.
                            PgpPublicKeyRing pubRing = new PgpPublicKeyRing(secRing.GetPublicKey().GetEncoded());
                            if (!pubCollection.Contains(secRing.GetPublicKey().KeyId))
                            {
                                pubCollection = PgpPublicKeyRingBundle.AddPublicKeyRing(pubCollection, pubRing);
                                On_AddPublicKey(pubRing);
                            }

                            KeyPairInformation info = (KeyPairInformation)keys[secRing.GetPublicKey().KeyId];
                            if (info == null)
                            {
                                info = new KeyPairInformation();
                                info.PublicRing = pubRing;
                                keys.Add(secRing.GetPublicKey().KeyId, info);
                            }
                            info.PrivateRing = secRing;

                            importedKeys.Add(info);
                        }
                        else
                        {
                            throw new WrongPasswordException("Secret key password is incorrect.");
                        }

                    }
                    else if (!(o is PgpExperimental))
                    {
                        throw new PgpException("Unexpected object found in stream: " + o.GetType().FullName);
                    }

                    o = pgpFact.NextPgpObject();

                }
            }
            catch (UnknownKeyPacketsException)
            {
                mustStop = true;
            }
            return BaseLib.ToArray<KeyPairInformation>(importedKeys);
        }

        #region Util methods

        internal bool IsKeyPasswordConfirmed(PgpSecretKeyRing secRing, char[] keyPass)
        {
            // Returns true if at least one key in the ring decrypts with the password. A ring
            // whose primary key uses a different password than its subkeys still passes.
            int _n = 0;

            foreach (PgpSecretKey testKey in secRing.GetSecretKeys())
            {
                try
                {
                    testKey.ExtractPrivateKey(keyPass);

                    _n++;
                }
                catch (Exception)
                {
                }
            }

            return (_n != 0);
        }

        private static void GenerateKeyPairException(string argumentName, string argumentValue, string possibleValues)
        {
            throw new ArgumentException("Wrong value for parameter " + argumentName + ": " +
                         argumentValue + ". Must be one of " + possibleValues);
        }

        /// <summary>
        /// Reads the encoded data from the Literal Data object.
        /// </summary>
        /// <param name="ld">Literal data object</param>
        /// <returns>The block of data from the literal data object.</returns>
        internal byte[] ReadCollection(PgpLiteralData ld)
        {
            return Streams.ReadAll(ld.GetInputStream());
        }

        /// <summary>
        /// Writes the encoded data to the provided output stream.
        /// </summary>
        /// <param name="cOut">Output stream</param>
        /// <param name="name">Name of the data object</param>
        /// <param name="date">Date of creation</param>
        /// <param name="encoding"></param>
        internal void WriteCollection(Stream cOut, string name, DateTime date, byte[] encoding)
        {
            PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();
            Stream pOut = lData.Open(cOut, PgpLiteralDataGenerator.Binary, name, encoding.Length, date);
            pOut.Write(encoding, 0, encoding.Length);
            // Closing ends the literal packet. This must happen before the surrounding encrypted
            // stream is closed, or the packet is cut short.
            pOut.Close();
        }

        private string normalizeHexId(string hexId)
        {
            // For example, "0xab12cd34" becomes "AB12CD34". This matches the key format in
            // keyHexIds, assuming KeyIdToHex produces upper-case digits.
            string _result = hexId.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase) ? hexId.Substring(2) : hexId;

            return _result.ToUpper();
        }
        #endregion
    }
}

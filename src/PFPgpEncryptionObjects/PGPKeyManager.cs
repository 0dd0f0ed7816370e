using System;
using CalvoRia.Pgp;

namespace PFPgpEncryptionObjects
{
    /// <summary>
    /// Manages the keys of a password-protected key store file, or of a store in memory, through
    /// CalvoRia's KeyStore. Changes reach the file when SaveKeyStoreToDisk is called, and
    /// ImportKey saves what it imports.
    /// </summary>
    public class PGPKeyManager
    {
        #region Private Member Variables
        private KeyStore _keyStore;
        private int _minValidKeySize = 1024;
        private int _maxValidKeySize = 4096;
        #endregion

        #region Constructors
        /// <summary>
        /// Empty key store in memory.
        /// </summary>
        public PGPKeyManager()
        {
            _keyStore = KeyStore.OpenInMemory();
            InitKeyStore();
        }

        /// <summary>
        /// Opens the key store file, or starts a new one at that path when the file does not exist.
        /// A wrong password throws.
        /// </summary>
        public PGPKeyManager(string keyStoreFile, string password)
        {
            _keyStore = KeyStore.OpenFile(keyStoreFile, password);
            InitKeyStore();
        }
        #endregion

        #region Public Properties
        public PGPKeyInformation[] Keys
        {
            get { return ToKeyInformation(_keyStore.GetKeys()); }
        }
        public int MinValidKeySize
        {
            get { return _minValidKeySize; }
        }
        public int MaxValidKeySize
        {
            get { return _maxValidKeySize; }
        }
        #endregion

        #region Public Methods
        public bool KeyExists(string userId)
        {
            return _keyStore.ContainsKey(userId);
        }

        public bool DeleteKey(long keyId)
        {
            return _keyStore.DeleteKeyPair(keyId);
        }

        public bool DeleteKey(string userId)
        {
            return _keyStore.DeleteKeyPair(userId);
        }

        public void SaveKeyStoreToDisk()
        {
            _keyStore.Save();
        }

        /// <summary>
        /// Generates a key pair that does not expire. The preferences are comma-separated names,
        /// e.g. "ZIP,ZLIB".
        /// </summary>
        public PGPKeyInformation CreateKey(int keySize, string userId, string keyType, string password, string compressions, string hashes, string cyphers)
        {
            return new PGPKeyInformation(_keyStore.GenerateKeyPair(keySize, userId, keyType, password, compressions, hashes, cyphers));
        }

        public PGPKeyInformation CreateKey(int keySize, string userId, string keyType, string password, string compressions, string hashes, string cyphers, DateTime expirationDate)
        {
            return new PGPKeyInformation(_keyStore.GenerateKeyPair(keySize, userId, keyType, password, compressions, hashes, cyphers, expirationDate));
        }

        /// <summary>
        /// Imports the public keys, private keys or key rings held in the file, and saves a store
        /// file.
        /// </summary>
        public PGPKeyInformation[] ImportKey(string keyFile)
        {
            PGPKeyInformation[] keys = ToKeyInformation(_keyStore.ImportKeyRing(keyFile));
            _keyStore.Save();
            return keys;
        }

        public void ExportPublicKey(string keyFile, string userId, bool asciiArmored)
        {
            _keyStore.ExportPublicKey(keyFile, userId, asciiArmored);
        }

        public void ExportPrivateKey(string keyFile, string userId, bool asciiArmored)
        {
            _keyStore.ExportPrivateKey(keyFile, userId, asciiArmored);
        }

        public void ExportKeyRing(string keyFile, string userId, bool asciiArmored)
        {
            _keyStore.ExportKeyRing(keyFile, userId, asciiArmored);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// User ids match whole, and the store is written only by SaveKeyStoreToDisk.
        /// </summary>
        private void InitKeyStore()
        {
            _keyStore.PartialMatchUserIds = false;
            _keyStore.AutoSave = false;
        }

        private PGPKeyInformation[] ToKeyInformation(KeyPairInformation[] keyPairs)
        {
            PGPKeyInformation[] keys = new PGPKeyInformation[keyPairs.Length];
            for (int i = 0; i < keyPairs.Length; i++)
            {
                keys[i] = new PGPKeyInformation(keyPairs[i]);
            }
            return keys;
        }
        #endregion
    }
}

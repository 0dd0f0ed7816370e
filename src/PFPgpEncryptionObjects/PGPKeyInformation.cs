using System;
using CalvoRia.Pgp;

namespace PFPgpEncryptionObjects
{
    /// <summary>
    /// Describes one key of a PGPKeyManager key store, read from CalvoRia's KeyPairInformation.
    /// </summary>
    public class PGPKeyInformation
    {
        #region Private Member Variables
        private KeyPairInformation _keyPair;
        #endregion

        #region Constructors
        internal PGPKeyInformation(KeyPairInformation keyPair)
        {
            _keyPair = keyPair;
        }
        #endregion

        #region Public Properties
        public string UserId
        {
            get { return _keyPair.UserId; }
        }
        public long KeyId
        {
            get { return _keyPair.KeyId; }
        }
        /// <summary>
        /// The key type as PGPKeyManager.CreateKey takes it: RSA, ELGAMAL or EC.
        /// </summary>
        public string Algorithm
        {
            get { return _keyPair.AlgorithmType.ToString(); }
        }
        public int KeySize
        {
            get { return _keyPair.KeySize; }
        }
        public DateTime CreationTime
        {
            get { return _keyPair.CreationTime; }
        }
        /// <summary>
        /// Days from creation until the key expires; 0 when it does not expire.
        /// </summary>
        public int ValidDays
        {
            get { return _keyPair.ValidDays; }
        }
        public bool HasPrivateKeyRing
        {
            get { return _keyPair.HasPrivateKey; }
        }
        public CompressionAlgorithm[] PreferredCompressions
        {
            get { return _keyPair.PreferredCompressions; }
        }
        public CypherAlgorithm[] PreferredCyphers
        {
            get { return _keyPair.PreferredCyphers; }
        }
        public HashAlgorithm[] PreferredHashes
        {
            get { return _keyPair.PreferredHashes; }
        }
        #endregion
    }
}

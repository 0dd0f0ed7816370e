using System;
using System.IO;
using System.Text;
using CalvoRia.Pgp;

namespace pfPgpEncryptorObjects
{
    /// <summary>
    /// Carries out a pfPgpEncryptorRequest with CalvoRia's PGPLib: SourceObject is encrypted or
    /// decrypted to DestinationObject with the key that KeyType and KeyPath name. A failure throws.
    /// </summary>
    public class PFAppProcessor
    {
        #region Fields
        private bool _batchMode = false;
        #endregion

        #region Properties
        public bool BatchMode
        {
            get { return _batchMode; }
            set { _batchMode = value; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Returns false, without throwing, when the file can't be read as a request.
        /// </summary>
        public bool LoadEncryptionRequestFromFile(string requestFile, ref pfPgpEncryptorRequest request)
        {
            try
            {
                request = pfPgpEncryptorRequest.LoadFromXmlFile(requestFile);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Encrypt(pfPgpEncryptorRequest request, ref bool aborted)
        {
            aborted = false;
            PGPLib pgp = CreatePGPLib(request);
            if (request.KeyType == pfPgpEncryptorKeyType.KeyStore)
            {
                KeyStore keyStore = new KeyStore(request.KeyPath, request.KeyStorePassword);
                pgp.EncryptFile(request.SourceObject, keyStore, request.KeyStoreUserId, request.DestinationObject, request.AsciiArmor, request.WithIntegrityCheck);
            }
            else
            {
                pgp.EncryptFile(request.SourceObject, request.KeyPath, request.DestinationObject, request.AsciiArmor, request.WithIntegrityCheck);
            }
        }

        public void Decrypt(pfPgpEncryptorRequest request, ref bool aborted)
        {
            aborted = false;
            PGPLib pgp = CreatePGPLib(request);
            if (request.KeyType == pfPgpEncryptorKeyType.KeyStore)
            {
                KeyStore keyStore = new KeyStore(request.KeyPath, request.KeyStorePassword);
                pgp.DecryptFile(request.SourceObject, keyStore, request.PrivateKeyPassword, request.DestinationObject);
            }
            else
            {
                pgp.DecryptFile(request.SourceObject, request.KeyPath, request.PrivateKeyPassword, request.DestinationObject);
            }
        }

        /// <summary>
        /// Cypher, Hash and Compression are taken by the names CalvoRia knows; an empty name keeps the library's default.
        /// </summary>
        private PGPLib CreatePGPLib(pfPgpEncryptorRequest request)
        {
            PGPLib pgp = new PGPLib();
            if (request.Cypher.Length > 0)
                pgp.Cypher = (CypherAlgorithm)Enum.Parse(typeof(CypherAlgorithm), request.Cypher, true);
            if (request.Hash.Length > 0)
                pgp.Hash = (HashAlgorithm)Enum.Parse(typeof(HashAlgorithm), request.Hash, true);
            if (request.Compression.Length > 0)
                pgp.Compression = (CompressionAlgorithm)Enum.Parse(typeof(CompressionAlgorithm), request.Compression, true);
            return pgp;
        }
        #endregion
    }
}

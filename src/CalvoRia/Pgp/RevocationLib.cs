using System;
using System.IO;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using IssuerKeyId = Org.BouncyCastle.Bcpg.Sig.IssuerKeyId;
using RevocationKey = CalvoRia.BC.RevocationKey;

using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// This class is used to manage the revocation of keys.
    /// It contains methods for revoking a key, creating a revocation certificate, etc
    /// </summary>
    /// @nexport
    [SerializableAttribute]
    public class RevocationLib
    {
        /// <summary>
        /// No reason for revocation
        /// </summary>
        public const byte REASON_NO_REASON = (byte)0;

        /// <summary>
        /// Key has been superseded
        /// </summary>
        public const byte REASON_KEY_SUPERSEDED = (byte)1;

        /// <summary>
        /// Key has been compromised
        /// </summary>
        public const byte REASON_KEY_COMPROMISED = (byte)2;

        /// <summary>
        /// Key is no longer used
        /// </summary>
        public const byte REASON_KEY_NO_LONGER_USED = (byte)3;

        /// <summary>
        /// User no longer used
        /// </summary>
        public const byte REASON_USER_NO_LONGER_USED = (byte)32;

        /// <summary>
        /// Public constructor
        /// </summary>
        public RevocationLib()
            : base()
        {
        }

        /// <summary>
        /// Creates a revocation certificate and returns it to the caller as a string
        /// </summary>
        /// <param name="privateKeyFile">The private key which will be used to certify the revocation certificate</param>
        /// <param name="privateKeyPassword">The password for the supplied private key</param>
        /// <param name="reason">A revocation reason defined in the RFC4880</param>
        /// <param name="description">A description for reason of revocation</param>
        /// <returns>The revocation certificate</returns>
        public string CreateRevocationCertificateText(string privateKeyFile, string privateKeyPassword, byte reason, string description)
        {
            // Only the first secret ring in the file is used.
            PgpSecretKeyRing certKey = LoadSecretKeyRingFromFile(privateKeyFile);

            string revocationCertificate = CreateRevocationCertificateHelper(certKey, privateKeyPassword, reason, description);
            return revocationCertificate;
        }

        /// <summary>
        /// Creates a revocation certificate and returns it to the caller as a string
        /// </summary>
        /// <param name="keyStore">The Key Store containing the private key which will be used to certify the revocation certificate</param>
        /// <param name="keyId">The id of the certifying key</param>
        /// <param name="privateKeyPassword">The password for the supplied private key</param>
        /// <param name="reason">A revocation reason defined in the RFC4880</param>
        /// <param name="description">A description for reason of revocation</param>
        /// <returns>The revocation certificate</returns>
        public string CreateRevocationCertificateText(KeyStore keyStore, long keyId, string privateKeyPassword, byte reason, string description)
        {
            PgpSecretKeyRing certKey = keyStore.FindSecretKeyRing(keyId);

            string revocationCertificate = CreateRevocationCertificateHelper(certKey, privateKeyPassword, reason, description);
            return revocationCertificate;
        }

        /// <summary>
        /// Creates a revocation certificate and returns it to the caller as a string
        /// </summary>
        /// <param name="keyStore">The Key Store containing the private key which will be used to certify the revocation certificate</param>
        /// <param name="userId">The id of the certifying key</param>
        /// <param name="privateKeyPassword">The password for the supplied private key</param>
        /// <param name="reason">A revocation reason defined in the RFC4880</param>
        /// <param name="description">A description for reason of revocation</param>
        /// <returns>The revocation certificate</returns>
        public string CreateRevocationCertificateText(KeyStore keyStore, string userId, string privateKeyPassword, byte reason, string description)
        {
            PgpSecretKeyRing certKey = keyStore.FindSecretKeyRing(userId);

            string revocationCertificate = CreateRevocationCertificateHelper(certKey, privateKeyPassword, reason, description);
            return revocationCertificate;
        }

        /// <summary>
        /// Creates a revocation certificate and saves it in a file
        /// </summary>
        /// <param name="privateKeyFile">The private key which will be used to certify the revocation certificate</param>
        /// <param name="privateKeyPassword">The password for the supplied private key</param>
        /// <param name="reason">A revocation reason defined in the RFC4880</param>
        /// <param name="description">A description for reason of revocation</param>
        /// <param name="outputFileName">The file name for saving the revocation certificate</param>
        public void CreateRevocationCertificateInFile(string privateKeyFile, string privateKeyPassword, byte reason, string description, string outputFileName)
        {
            string revocationCertificate = this.CreateRevocationCertificateText(privateKeyFile, privateKeyPassword, reason, description);
            // File.Create truncates an existing file, so a previous certificate with this name is
            // replaced.
            using (Stream outputStream = File.Create(outputFileName))
            {
                // Armored output is ASCII, so ASCII encoding writes it back without loss.
                byte[] data = BaseLib.AsciiGetBytes(revocationCertificate);
                outputStream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Creates a revocation certificate and saves it in a file
        /// </summary>
        /// <param name="keyStore">The Key Store containing the private key which will be used to certify the revocation certificate</param>
        /// <param name="keyId">The id of the certifying key</param>
        /// <param name="privateKeyPassword">The password for the supplied private key</param>
        /// <param name="reason">A revocation reason defined in the RFC4880</param>
        /// <param name="description">A description for reason of revocation</param>
        /// <param name="outputFileName">The file name for saving the revocation certificate</param>
        public void CreateRevocationCertificateInFile(KeyStore keyStore, long keyId, string privateKeyPassword, byte reason, string description, string outputFileName)
        {
            string revocationCertificate = this.CreateRevocationCertificateText(keyStore, keyId, privateKeyPassword, reason, description);
            using (Stream outputStream = File.Create(outputFileName))
            {
                byte[] data = BaseLib.AsciiGetBytes(revocationCertificate);
                outputStream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Creates a revocation certificate and saves it in a file
        /// </summary>
        /// <param name="keyStore">The Key Store containing the private key which will be used to certify the revocation certificate</param>
        /// <param name="userId">The id of the certifying key</param>
        /// <param name="privateKeyPassword">The password for the supplied private key</param>
        /// <param name="reason">A revocation reason defined in the RFC4880</param>
        /// <param name="description">A description for reason of revocation</param>
        /// <param name="outputFileName">The file name for saving the revocation certificate</param>
        public void CreateRevocationCertificateInFile(KeyStore keyStore, string userId, string privateKeyPassword, byte reason, string description, string outputFileName)
        {
            string revocationCertificate = this.CreateRevocationCertificateText(keyStore, userId, privateKeyPassword, reason, description);
            using (Stream outputStream = File.Create(outputFileName))
            {
                byte[] data = BaseLib.AsciiGetBytes(revocationCertificate);
                outputStream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Assigns designated revoker to public key. "Designated revokers" are keys that can be used to revoke a key that they are assigned to.
        /// This is a feature of PGP and GPG only. A G/PGP implementation can designate another key as a "Designated Revoker" for the first one.
        /// The "Designated Revoker" can then revoke the key as well as its creator.
        /// </summary>
        /// <param name="publicKeyFileName">The public key that will have a designated revoker</param>
        /// <param name="privateKeyFileName">The private key of the owner of the public key</param>
        /// <param name="privateKeyPassword">The password for the private key</param>
        /// <param name="revokerPublicKeyFileName">The public key of the designated revoker</param>
        public void AssignDesignatedRevoker(string publicKeyFileName, string privateKeyFileName, string privateKeyPassword, string revokerPublicKeyFileName)
        {
            PgpPublicKeyRing publicKey = LoadPublicKeyRingFromFile(publicKeyFileName);
            PgpSecretKeyRing privateKey = LoadSecretKeyRingFromFile(privateKeyFileName);
            PgpPublicKeyRing revokerPublicKey = LoadPublicKeyRingFromFile(revokerPublicKeyFileName);
            // The armor format is detected first so the rewritten file keeps its original
            // encoding.
            bool isAscii = IsAsciiArmored(publicKeyFileName);

            publicKey = this.InternalAssignDesignatedRevoker(publicKey, privateKey, privateKeyPassword, revokerPublicKey);
            // The public key file is overwritten in place with the updated ring.
            KeyStore.ExportPublicKeyRing(publicKey, publicKeyFileName, isAscii);
        }

        /// <summary>
        /// Assigns designated revoker to public key. "Designated revokers" are keys that can be used to revoke a key that they are assigned to.
        /// This is a feature of PGP and GPG only. A G/PGP implementation can designate another key as a "Designated Revoker" for the first one.
        /// The "Designated Revoker" can then revoke the key as well as its creator.
        /// </summary>
        /// <param name="keyStore">The Key Store containing the public key that will have a designated revoker</param>
        /// <param name="keyId">The id of the public key</param>
        /// <param name="privateKeyPassword">The password for the private key of the owner of the public key</param>
        /// <param name="revokerKeyId">The id of the designated revoker</param>
        public void AssignDesignatedRevoker(KeyStore keyStore, long keyId, string privateKeyPassword, long revokerKeyId)
        {
            PgpPublicKeyRing publicKey = keyStore.FindPublicKeyRing(keyId);
            // The secret ring is looked up with the same id as the public ring, so both parts must
            // be in the store.
            PgpSecretKeyRing privateKey = keyStore.FindSecretKeyRing(keyId);
            PgpPublicKeyRing revokerPublicKey = keyStore.FindPublicKeyRing(revokerKeyId);

            publicKey = this.InternalAssignDesignatedRevoker(publicKey, privateKey, privateKeyPassword, revokerPublicKey);
            keyStore.ReplacePublicKeyRing(publicKey);
        }

        /// <summary>
        /// Assigns designated revoker to public key. "Designated revokers" are keys that can be used to revoke a key that they are assigned to.
        /// This is a feature of PGP and GPG only. A G/PGP implementation can designate another key as a "Designated Revoker" for the first one.
        /// The "Designated Revoker" can then revoke the key as well as its creator.
        /// </summary>
        /// <param name="keyStore">The Key Store containing the public key that will have a designated revoker</param>
        /// <param name="userId">The userId part of the public key</param>
        /// <param name="privateKeyPassword">The password for the private key of the owner of the public key</param>
        /// <param name="revokerUserId">The userId part of the designated revoker key</param>
        public void AssignDesignatedRevoker(KeyStore keyStore, string userId, string privateKeyPassword, string revokerUserId)
        {
            PgpPublicKeyRing publicKey = keyStore.FindPublicKeyRing(userId);
            // The same user id selects both the public and the secret ring.
            PgpSecretKeyRing privateKey = keyStore.FindSecretKeyRing(userId);
            PgpPublicKeyRing revokerPublicKey = keyStore.FindPublicKeyRing(revokerUserId);

            publicKey = this.InternalAssignDesignatedRevoker(publicKey, privateKey, privateKeyPassword, revokerPublicKey);
            keyStore.ReplacePublicKeyRing(publicKey);
        }

        /// <summary>
        /// Revokes a key using a revocation certificate text
        /// </summary>
        /// <param name="publicKeyFileName">The public key which should be revoked</param>
        /// <param name="certificateText">The revocation certificate for the public key</param>
        public void RevokeKeyWithRevocationCertificateText(string publicKeyFileName, string certificateText)
        {
            PgpPublicKeyRing publicKey = LoadPublicKeyRingFromFile(publicKeyFileName);
            // The format is recorded before the file is rewritten, so the output keeps the same
            // armor choice.
            bool isAscii = IsAsciiArmored(publicKeyFileName);

            // Armored certificate text is plain ASCII, so ASCII bytes reproduce it exactly.
            using (Stream certificateStream = new MemoryStream(BaseLib.AsciiGetBytes(certificateText)))
            {
                publicKey = this.RevokeKeyWithRevocationCertificateHelper(publicKey, certificateStream);
            }
            // The input key file is overwritten with the revoked ring.
            KeyStore.ExportPublicKeyRing(publicKey, publicKeyFileName, isAscii);
        }

        /// <summary>
        /// Revokes a key using a revocation certificate text
        /// </summary>
        /// <param name="keyStore">The Key Store containing the public key which should be revoked</param>
        /// <param name="certificateText">The revocation certificate for the public key</param>
        public void RevokeKeyWithRevocationCertificateText(KeyStore keyStore, string certificateText)
        {
            // public key rings may be same as secret keys only,
            // so we must make sure we've got the latest copy from the key store
            PgpPublicKeyRing publicKey = null;
            using (Stream certificateStream = new MemoryStream(BaseLib.AsciiGetBytes(certificateText)))
            {
                publicKey = this.RevokeKeyWithRevocationCertificateHelper(keyStore, certificateStream);
            }

            // The store is only updated when a ring was matched. The helper shown throws rather
            // than returning null.
            if (publicKey != null)
            {
                keyStore.ReplacePublicKeyRing(publicKey);
            }
        }

        /// <summary>
        /// Revokes a key using a revocation certificate file
        /// </summary>
        /// <param name="publicKeyFileName">The public key which should be revoked</param>
        /// <param name="certificateFileName">The file name of a revocation certificate for the public key</param>
        public void RevokeKeyWithRevocationCertificateFile(string publicKeyFileName, string certificateFileName)
        {
            PgpPublicKeyRing publicKey = LoadPublicKeyRingFromFile(publicKeyFileName);
            bool isAscii = IsAsciiArmored(publicKeyFileName);

            using (Stream certificateStream = File.OpenRead(certificateFileName))
            {
                publicKey = this.RevokeKeyWithRevocationCertificateHelper(publicKey, certificateStream);
            }
            // The input key file is overwritten with the revoked ring.
            KeyStore.ExportPublicKeyRing(publicKey, publicKeyFileName, isAscii);
        }

        /// <summary>
        /// Revokes a key using a revocation certificate file
        /// </summary>
        /// <param name="keyStore">The Key Store containing the public key which should be revoked</param>
        /// <param name="certificateFileName">The file name of a revocation certificate for the public key</param>
        public void RevokeKeyWithRevocationCertificateFile(KeyStore keyStore, string certificateFileName)
        {
            // public key rings may be same as secret keys only,
            // so we must make sure we've got the latest copy from the key store
            PgpPublicKeyRing publicKey = null;
            using (Stream certificateStream = File.OpenRead(certificateFileName))
            {
                publicKey = this.RevokeKeyWithRevocationCertificateHelper(keyStore, certificateStream);
            }

            // The store is only updated when a matching ring came back.
            if (publicKey != null)
            {
                keyStore.ReplacePublicKeyRing(publicKey);
            }
        }

        /// <summary>
        /// Revokes a key. The key must have a public key in the key store and also a private key
        /// </summary>
        /// <param name="keyStore">The Key Store which contains the key's public and secret key parts</param>
        /// <param name="keyId">The id of the key that should be revoked</param>
        /// <param name="privateKeyPassword">The password for the private secret part of the key</param>
        /// <param name="reason">A revocation reason to be included in the signature</param>
        /// <param name="description">A human readable description of the reason for revocation</param>
        public void RevokeKey(KeyStore keyStore, long keyId, string privateKeyPassword, byte reason, string description)
        {
            PgpPublicKeyRing publicKey = keyStore.FindPublicKeyRing(keyId);
            PgpSecretKeyRing privateKey = keyStore.FindSecretKeyRing(keyId);

            // GetPublicKey(keyId) can return a subkey, and in that case RevokeKeyHelper produces a
            // subkey revocation.
            publicKey = this.RevokeKeyHelper(publicKey, publicKey.GetPublicKey(keyId), privateKey, privateKeyPassword, reason, description);
            keyStore.ReplacePublicKeyRing(publicKey);
        }

        /// <summary>
        /// Revokes a key. The key must have a public key in the key store and also a private key
        /// </summary>
        /// <param name="keyStore">The Key Store which contains the key's public and secret key parts</param>
        /// <param name="userId">The user id of the key that should be revoked</param>
        /// <param name="privateKeyPassword">The password for the private secret part of the key</param>
        /// <param name="reason">A revocation reason to be included in the signature</param>
        /// <param name="description">A human readable description of the reason for revocation</param>
        public void RevokeKey(KeyStore keyStore, string userId, string privateKeyPassword, byte reason, string description)
        {
            PgpPublicKeyRing publicKey = keyStore.FindPublicKeyRing(userId);
            PgpSecretKeyRing privateKey = keyStore.FindSecretKeyRing(userId);

            // The user-id lookup always revokes the ring's master key.
            publicKey = this.RevokeKeyHelper(publicKey, publicKey.GetPublicKey(), privateKey, privateKeyPassword, reason, description);
            keyStore.ReplacePublicKeyRing(publicKey);
        }

        /// <summary>
        /// Revokes a key
        /// </summary>
        /// <param name="publicKeyFileName">The file containing the public key that should be revoked</param>
        /// <param name="privateKeyFileName">The file containing the secret key that will be used for the revocation</param>
        /// <param name="privateKeyPassword">The password for the private key</param>
        /// <param name="reason">A revocation reason to be included in the signature</param>
        /// <param name="description">A human readable description of the reason for revocation</param>
        public void RevokeKey(string publicKeyFileName, string privateKeyFileName, string privateKeyPassword, byte reason, string description)
        {
            PgpPublicKeyRing publicKey = LoadPublicKeyRingFromFile(publicKeyFileName);
            PgpSecretKeyRing privateKey = LoadSecretKeyRingFromFile(privateKeyFileName);
            bool isAscii = IsAsciiArmored(publicKeyFileName);

            // Only the master key of the file's first ring is revoked.
            publicKey = this.RevokeKeyHelper(publicKey, publicKey.GetPublicKey(), privateKey, privateKeyPassword, reason, description);
            KeyStore.ExportPublicKeyRing(publicKey, publicKeyFileName, isAscii);
        }

        /// <summary>
        /// Revokes a user id signature
        /// </summary>
        /// <param name="publicKeyFileName">The file containing the public key that should be revoked</param>
        /// <param name="privateKeyFileName">The file containing the secret key that will be used for the revocation</param>
        /// <param name="privateKeyPassword">The password for the private key</param>
        /// <param name="userId">The user id that should be revoked</param>
        /// <param name="reason">A revocation reason to be included in the signature</param>
        /// <param name="description">A human readable description of the reason for revocation</param>
        public void RevokeUserIdSignature(string publicKeyFileName, string privateKeyFileName, string privateKeyPassword, string userId, byte reason, string description)
        {
            PgpPublicKeyRing publicKey = LoadPublicKeyRingFromFile(publicKeyFileName);
            PgpSecretKeyRing privateKey = LoadSecretKeyRingFromFile(privateKeyFileName);
            bool isAscii = IsAsciiArmored(publicKeyFileName);

            publicKey = this.RevokeUserIdHelper(publicKey, privateKey, privateKeyPassword, userId, reason, description);
            KeyStore.ExportPublicKeyRing(publicKey, publicKeyFileName, isAscii);
        }

        /// <summary>
        /// Revokes an user id signature
        /// </summary>
        /// <param name="keyStore">The Key Store which contains the key's public and secret key parts</param>
        /// <param name="keyId">The id of the key which the user id signature should be revoked</param>
        /// <param name="userId">The user id that should be revoked</param>
        /// <param name="privateKeyPassword">The password for the private key</param>
        /// <param name="reason">A revocation reason to be included in the signature</param>
        /// <param name="description">A human readable description of the reason for revocation</param>
        public void RevokeUserIdSignature(KeyStore keyStore, long keyId, string userId, string privateKeyPassword, byte reason, string description)
        {
            PgpPublicKeyRing publicKey = keyStore.FindPublicKeyRing(keyId);
            PgpSecretKeyRing privateKey = keyStore.FindSecretKeyRing(keyId);

            publicKey = this.RevokeUserIdHelper(publicKey, privateKey, privateKeyPassword, userId, reason, description);
            keyStore.ReplacePublicKeyRing(publicKey);
        }

        /// <summary>
        /// Revokes an user id signature
        /// </summary>
        /// <param name="keyStore">The Key Store which contains the key's public and secret key parts</param>
        /// <param name="userId">The user id that should be revoked and the id of the key which its user id signature should be revoked</param>
        /// <param name="privateKeyPassword">The password for the private key</param>
        /// <param name="reason">A revocation reason to be included in the signature</param>
        /// <param name="description">A human readable description of the reason for revocation</param>
        public void RevokeUserIdSignature(KeyStore keyStore, string userId, string privateKeyPassword, byte reason, string description)
        {
            PgpPublicKeyRing publicKey = keyStore.FindPublicKeyRing(userId);
            PgpSecretKeyRing privateKey = keyStore.FindSecretKeyRing(userId);

            publicKey = this.RevokeUserIdHelper(publicKey, privateKey, privateKeyPassword, userId, reason, description);
            keyStore.ReplacePublicKeyRing(publicKey);
        }

        /// <summary>
        /// Revokes a key using its "Designated Revoker"
        /// </summary>
        /// <param name="publicKeyFileName">The file containing the public key to be revoked</param>
        /// <param name="revokerPrivateKeyFileName">The file containing the private key of the "Designated Revoker"</param>
        /// <param name="revokerPassword">The password for the private key of the "Designated Revoker"</param>
        /// <param name="reason">A revocation reason to be included in the signature</param>
        /// <param name="description">A human readable description of the reason for revocation</param>
        public void RevokeKeyWithDesignatedRevoker(string publicKeyFileName, string revokerPrivateKeyFileName, string revokerPassword,
            byte reason, string description)
        {
            PgpPublicKeyRing publicKey = LoadPublicKeyRingFromFile(publicKeyFileName);
            bool isAscii = IsAsciiArmored(publicKeyFileName);
            PgpSecretKeyRing revokerKey = LoadSecretKeyRingFromFile(revokerPrivateKeyFileName);

            publicKey = this.RevokeWithDisignatedRevokerHelper(publicKey, revokerKey, revokerPassword, reason, description);
            // The target's file is overwritten. The revoker's file is only read.
            KeyStore.ExportPublicKeyRing(publicKey, publicKeyFileName, isAscii);
        }

        /// <summary>
        /// Revokes a key using its "Designated Revoker"
        /// </summary>
        /// <param name="keyStore">The Key Store containing the public key to be revoked</param>
        /// <param name="keyId">The id of the key to be revoked</param>
        /// <param name="revokerKeyId">The id of the "Designated Revoker"</param>
        /// <param name="revokerPassword">The password for the private key of the "Designated Revoker"</param>
        /// <param name="reason">A revocation reason to be included in the signature</param>
        /// <param name="description">A human readable description of the reason for revocation</param>
        public void RevokeKeyWithDesignatedRevoker(KeyStore keyStore, long keyId, long revokerKeyId, string revokerPassword,
            byte reason, string description)
        {
            PgpPublicKeyRing publicKey = keyStore.FindPublicKeyRing(keyId);
            // The secret ring comes from the revoker's id, not the target's. The target only needs
            // its public ring in the store.
            PgpSecretKeyRing privateKey = keyStore.FindSecretKeyRing(revokerKeyId);

            publicKey = this.RevokeWithDisignatedRevokerHelper(publicKey, privateKey, revokerPassword, reason, description);
            keyStore.ReplacePublicKeyRing(publicKey);
        }

        /// <summary>
        /// Revokes a key using its "Designated Revoker"
        /// </summary>
        /// <param name="keyStore">The Key Store containing the public key to be revoked</param>
        /// <param name="userId">The user id of the key to be revoked</param>
        /// <param name="revokerUserId">The user id of the "Designated Revoker"</param>
        /// <param name="revokerPassword">The password for the private key of the "Designated Revoker"</param>
        /// <param name="reason">A revocation reason to be included in the signature</param>
        /// <param name="description">A human readable description of the reason for revocation</param>
        public void RevokeKeyWithDesignatedRevoker(KeyStore keyStore, string userId, string revokerUserId, string revokerPassword,
            byte reason, string description)
        {
            PgpPublicKeyRing publicKey = keyStore.FindPublicKeyRing(userId);
            // The secret ring belongs to the revoker. The target needs only a public ring.
            PgpSecretKeyRing privateKey = keyStore.FindSecretKeyRing(revokerUserId);

            publicKey = this.RevokeWithDisignatedRevokerHelper(publicKey, privateKey, revokerPassword, reason, description);
            keyStore.ReplacePublicKeyRing(publicKey);
        }

        /// <summary>
        /// Helper method that loads a Bouncy Castle PGP public key ring (collection of OpenPgp public keys) from a file
        /// </summary>
        /// <param name="fileName">The file containing the OpenPgp key</param>
        /// <returns>The first public key ring in the file</returns>
        private PgpPublicKeyRing LoadPublicKeyRingFromFile(string fileName)
        {
            PgpPublicKeyRing result = null;
            using (FileStream fileInput = File.OpenRead(fileName))
            {
                PgpPublicKeyRingBundle publicKeyBundle = BaseLib.CreatePgpPublicKeyRingBundle(fileInput);
                // Only the first ring in the file is used; any further rings are ignored and are
                // not written back by callers.
                foreach (PgpPublicKeyRing ring in publicKeyBundle.GetKeyRings())
                {
                    result = ring;
                    break;
                }
                fileInput.Close();
            }

            // A file with no public ring raises an error instead of returning null.
            if (result == null)
            {
                throw new WrongPublicKeyException("No public key found in the specified source.");
            }

            return result;
        }

        /// <summary>
        /// Helper method that determines if a file is ASCII armored or not
        /// </summary>
        /// <param name="fileName">The file to be checked if ASCII armored</param>
        /// <returns>Returns true if the file is ASCII armored</returns>
        private bool IsAsciiArmored(string fileName)
        {
            bool isAscii;
            using (Stream fileInput = File.OpenRead(fileName))
            {
                // GetDecoderStream returns an ArmoredInputStream only when the data starts as
                // armored text, so the type check tells armored from binary.
                Stream input = PgpUtilities.GetDecoderStream(fileInput);
                isAscii = input is ArmoredInputStream;
                fileInput.Close();
            }
            return isAscii;
        }

        /// <summary>
        /// Helper method that loads a Bouncy Castle PGP private key ring (collection of OpenPgp private keys) from a file
        /// </summary>
        /// <param name="fileName">The file containing the OpenPgp key</param>
        /// <returns>The first private key ring in the file</returns>
        private PgpSecretKeyRing LoadSecretKeyRingFromFile(string fileName)
        {
            PgpSecretKeyRing result = null;
            using (FileStream fileInput = File.OpenRead(fileName))
            {
                PgpSecretKeyRingBundle secretKeyBundle = BaseLib.CreatePgpSecretKeyRingBundle(fileInput, string.Empty);
                // Only the first secret ring is used; later rings in the file are ignored.
                foreach (PgpSecretKeyRing ring in secretKeyBundle.GetKeyRings())
                {
                    result = ring;
                    break;
                }
                fileInput.Close();
            }

            // A file with no secret ring raises an error instead of returning null.
            if (result == null)
            {
                throw new WrongPrivateKeyException("No private key found in the specified source.");
            }

            return result;
        }

        /// <summary>
        /// Internal helper method that assigns a designated revoker to a public key
        /// </summary>
        /// <param name="publicRing">The key that should be assigned a designated revoker</param>
        /// <param name="secretRing">The private key of the owner of the public key</param>
        /// <param name="privateKeyPassword">The password of the private key</param>
        /// <param name="revokerPublicRing">The public key of the new revoker to be assigned to publicRing</param>
        /// <returns>The public key ring with the assigned designated revoker</returns>
        private PgpPublicKeyRing InternalAssignDesignatedRevoker(PgpPublicKeyRing publicRing, PgpSecretKeyRing secretRing, string privateKeyPassword, PgpPublicKeyRing revokerPublicRing)
        {
            PgpSignatureSubpacketGeneratorExtended hashedGenerator = new PgpSignatureSubpacketGeneratorExtended();
            hashedGenerator.SetSignatureCreationTime(false, DateTime.UtcNow);
            // The first false marks the subpacket non-critical. The second makes this direct-key
            // signature itself non-revocable, so the designation is meant to stay in force.
            hashedGenerator.SetRevocable(false, false);
            // The subpacket stores the revoker's algorithm and full fingerprint.
            // RevokeWithDisignatedRevokerHelper later matches the revoker by this fingerprint.
            hashedGenerator.SetRevocationKey(false, (byte)revokerPublicRing.GetPublicKey().Algorithm,
                revokerPublicRing.GetPublicKey().GetFingerprint());

            PgpSignatureSubpacketGeneratorExtended unhashedGenerator = new PgpSignatureSubpacketGeneratorExtended();
            // The issuer id is the target ring's master key id, placed in the unhashed area.
            unhashedGenerator.SetIssuerKeyID(false, publicRing.GetPublicKey().KeyId);

            // The generator takes the algorithm of the secret ring's master key, which must be the
            // key behind GetSecretKey for signing to succeed. The hash is fixed at SHA-1.
            PgpSignatureGenerator sigGenerator = new PgpSignatureGenerator(secretRing.GetPublicKey().Algorithm, HashAlgorithmTag.Sha1);
            // A DirectKey signature over the master key carries the designation. The password must
            // unlock the secret ring's first secret key.
            sigGenerator.InitSign(PgpSignature.DirectKey, BaseLib.ExtractPrivateKey(secretRing.GetSecretKey(), privateKeyPassword));
            sigGenerator.SetHashedSubpackets(hashedGenerator.Generate());
            sigGenerator.SetUnhashedSubpackets(unhashedGenerator.Generate());

            // The certification covers only the target's master key, with no user id.
            PgpSignature certification = sigGenerator.GenerateCertification(publicRing.GetPublicKey());
            PgpPublicKey changedPublicKey = PgpPublicKey.AddCertification(publicRing.GetPublicKey(), certification);

            // Rings are immutable, so the master key is swapped by building new rings. The
            // certified copy replaces the old entry.
            publicRing = PgpPublicKeyRing.RemovePublicKey(publicRing, publicRing.GetPublicKey());
            publicRing = PgpPublicKeyRing.InsertPublicKey(publicRing, changedPublicKey);

            return publicRing;
        }

        /// <summary>
        /// Internal helper method that revokes a public key
        /// </summary>
        /// <param name="pubRing">The public key ring to be revoked</param>
        /// <param name="pubKey">The revoked public key</param>
        /// <param name="secretRing">The private key of the revoked public key</param>
        /// <param name="privateKeyPassword">The password for secretRing</param>
        /// <param name="reason">The reason of revocation</param>
        /// <param name="description">A humen readable description of the revocation</param>
        /// <returns>Returns the reovked public key</returns>
        private PgpPublicKeyRing RevokeKeyHelper(PgpPublicKeyRing pubRing, PgpPublicKey pubKey, PgpSecretKeyRing secretRing,
            string privateKeyPassword, byte reason, string description)
        {
            PgpSignatureSubpacketGeneratorExtended hashedGenerator = new PgpSignatureSubpacketGeneratorExtended();
            hashedGenerator.SetSignatureCreationTime(false, DateTime.UtcNow);
            // Reason and description are hashed, so they are bound by the revocation signature.
            hashedGenerator.SetRevocationReason(false, reason, description);

            PgpSignatureSubpacketGeneratorExtended unhashedGenerator = new PgpSignatureSubpacketGeneratorExtended();
            // The issuer id is the key id of the secret ring's first secret key. It goes unhashed,
            // the place the certificate readers look.
            unhashedGenerator.SetIssuerKeyID(false, secretRing.GetSecretKey().KeyId);

            // The algorithm comes from the secret ring's signing key, which may differ from the
            // algorithm of the key being revoked.
            PgpSignatureGenerator sigGenerator = new PgpSignatureGenerator(secretRing.GetSecretKey().PublicKey.Algorithm, HashAlgorithmTag.Sha1);

            // A master key gets KeyRevocation; a subkey gets SubkeyRevocation.
            if (pubKey.IsMasterKey)
            {
                sigGenerator.InitSign(PgpSignature.KeyRevocation, BaseLib.ExtractPrivateKey(
                    secretRing.GetSecretKey(), privateKeyPassword));
            }
            else
            {
                sigGenerator.InitSign(PgpSignature.SubkeyRevocation, BaseLib.ExtractPrivateKey(
                    secretRing.GetSecretKey(), privateKeyPassword));
            }

            sigGenerator.SetHashedSubpackets(hashedGenerator.Generate());
            sigGenerator.SetUnhashedSubpackets(unhashedGenerator.Generate());

            // A master key revocation covers pubKey alone; a subkey revocation covers the master
            // key together with the subkey.
            PgpSignature certification = pubKey.IsMasterKey
                ? sigGenerator.GenerateCertification(pubKey)
                : sigGenerator.GenerateCertification(pubRing.GetPublicKey(), pubKey);
            pubKey = PgpPublicKey.AddCertification(pubKey, certification);
            // Rings are immutable, so the updated key is put back by building new rings.
            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubKey);
            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, pubKey);

            return pubRing;
        }

        /// <summary>
        /// Internal helper method for creating a revocation certificate text string
        /// </summary>
        private string CreateRevocationCertificateHelper(PgpSecretKeyRing certifyingRing, string privateKeyPassword, byte reason, string description)
        {
            PgpSignatureSubpacketGeneratorExtended hashedGenerator = new PgpSignatureSubpacketGeneratorExtended();
            hashedGenerator.SetSignatureCreationTime(false, DateTime.UtcNow);
            // Reason and description sit in the hashed area, so the signature covers them and they
            // cannot be altered without breaking verification.
            hashedGenerator.SetRevocationReason(false, reason, description);

            PgpSignatureSubpacketGeneratorExtended unhashedGenerator = new PgpSignatureSubpacketGeneratorExtended();
            // The issuer key id goes in the unhashed area. The certificate-reading helpers look
            // for it there; a certificate without it would never match.
            unhashedGenerator.SetIssuerKeyID(false, certifyingRing.GetPublicKey().KeyId);

            PgpSignatureGenerator sigGenerator = new PgpSignatureGenerator(certifyingRing.GetPublicKey().Algorithm, HashAlgorithmTag.Sha1);

            // This always makes a KeyRevocation, even when the secret ring's first secret key is
            // not the master.
            sigGenerator.InitSign(PgpSignature.KeyRevocation, BaseLib.ExtractPrivateKey(certifyingRing.GetSecretKey(), privateKeyPassword));

            sigGenerator.SetHashedSubpackets(hashedGenerator.Generate());
            sigGenerator.SetUnhashedSubpackets(unhashedGenerator.Generate());

            // The certification covers the certifying ring's own master key, so the certificate
            // revokes the key that signed it.
            PgpSignature certification = sigGenerator.GenerateCertification(certifyingRing.GetPublicKey());

            /*
             * Write armored revocation certificate and return it
             */
            using (MemoryStream outputStream = new MemoryStream())
            {
                ArmoredOutputStream aOut = new ArmoredOutputStream(outputStream);
                // The signature is encoded on its own, without the key it revokes. Applying it
                // later relies on that key being present in the target ring or key store.
                certification.Encode(aOut);

                // Closing the armored stream writes the checksum and END line. It has to happen
                // before ToArray, or the returned text would be cut short. MemoryStream.ToArray
                // still works after the underlying stream is closed.
                aOut.Close();

                string result = BaseLib.AsciiGetString(outputStream.ToArray());
                // The armored body is a single signature packet; only the BEGIN and END labels are
                // rewritten, so the text carries the public-key-block label while the packet
                // inside stays a key revocation signature.
                result = result.Replace("-----BEGIN PGP SIGNATURE-----", "-----BEGIN PGP PUBLIC KEY BLOCK-----"); // replace type
                // Both labels must be replaced together, or the armor header and footer would name
                // different block types.
                result = result.Replace("-----END PGP SIGNATURE-----", "-----END PGP PUBLIC KEY BLOCK-----"); // replace type

                return result;
            }
        }

        /// <summary>
        /// Internal helper method for revoking a key using a revocation certificate
        /// </summary>
        /// <param name="pubRing">The public key ring to be revoked</param>
        /// <param name="certificateStream">The stream containing the revocation certificate</param>
        /// <returns>The revoked public key</returns>
        private PgpPublicKeyRing RevokeKeyWithRevocationCertificateHelper(PgpPublicKeyRing pubRing, Stream certificateStream)
        {
            /*
             * First read the certificate ring into memory, searching
             * for the primary signature on the key used for revocation. 
             */
            PgpObjectFactory objectFactory = new PgpObjectFactory(PgpUtilities.GetDecoderStream(certificateStream));

            PgpSignature certificateSignature = null;
            bool keyFound = false;

            PgpObject obj;
            while ((obj = objectFactory.NextPgpObject()) != null)
            {
                if (obj is PgpSignatureList)
                {
                    PgpSignatureList certificateSignatures = (PgpSignatureList)obj;
                    for (int i = 0; i < certificateSignatures.Count; i++)
                    {
                        certificateSignature = certificateSignatures[i];

                        // Only KeyRevocation and SubkeyRevocation signatures are considered; every
                        // other signature type in the certificate is passed over.
                        if (certificateSignature.SignatureType == PgpSignature.KeyRevocation)
                        {
                            // The issuer id is read from the unhashed subpackets, where this class
                            // writes it. A signature that carries it only in the hashed area is
                            // skipped.
                            PgpSignatureSubpacketVector unhashed = certificateSignature.GetUnhashedSubPackets();
                            SignatureSubpacket subpacket = unhashed.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);

                            // sometimes the issuer tag is not present - defer to later tests
                            if (subpacket != null)
                            {
                                IssuerKeyId revokerKey = new IssuerKeyId(subpacket.IsCritical(), false, subpacket.GetData());

                                // Two conditions must hold: the issuer must be the ring's master
                                // key, and the signature must verify as that master key signing
                                // over itself. A matching id with a bad signature does not count.
                                if (revokerKey.KeyId == pubRing.GetPublicKey().KeyId
                                    && VerifyRevocationSignature(certificateSignature, pubRing.GetPublicKey()))
                                {
                                    keyFound = true;
                                }
                            }
                        }
                        else if (certificateSignature.SignatureType == PgpSignature.SubkeyRevocation)
                        {
                            PgpSignatureSubpacketVector unhashed = certificateSignature.GetUnhashedSubPackets();
                            SignatureSubpacket subpacket = unhashed.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);

                            // sometimes the issuer tag is not present - defer to later tests
                            if (subpacket != null)
                            {
                                IssuerKeyId revokerKey = new IssuerKeyId(subpacket.IsCritical(), false, subpacket.GetData());

                                if (revokerKey.KeyId == pubRing.GetPublicKey().KeyId
                                    && VerifyRevocationSignature(certificateSignature, pubRing.GetPublicKey()))
                                {
                                    keyFound = true;
                                }
                            }
                        }

                        // The first qualifying signature wins. The break also keeps
                        // certificateSignature pointing at it, because that variable is reused for
                        // every entry.
                        if (keyFound)
                        {
                            break;
                        }
                    }
                }

                // This leaves the outer packet loop too, so later packets in the certificate are
                // never read.
                if (keyFound)
                {
                    break;
                }
            }

            // The method fails when no signature qualifies, including an empty or
            // unarmored-but-unrelated stream. The ring is left untouched in that case.
            if (keyFound == false)
            {
                throw new PgpException("The supplied revocation certificate has no issuer key id subpacket for key with id: "
                    + pubRing.GetPublicKey().KeyId.ToString("X"));
            }

            // The revocation is always attached to the master key, even when the matched signature
            // is a SubkeyRevocation.
            PgpPublicKey changedPublicKey = PgpPublicKey.AddCertification(pubRing.GetPublicKey(), certificateSignature);
            // Bouncy Castle rings are immutable. Removing and inserting returns a new ring in
            // which the master key is replaced by the copy carrying the new signature.
            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubRing.GetPublicKey());
            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, changedPublicKey);

            return pubRing;
        }

        /// <summary>
        /// Internal helper method for revoking a key using a revocation certificate
        /// </summary>
        /// <param name="keyStore">The Key Store containing the public key to be revoked</param>
        /// <param name="certificateStream">The stream containing the revocation certificate</param>
        /// <returns>The revoked public key</returns>
        private PgpPublicKeyRing RevokeKeyWithRevocationCertificateHelper(KeyStore keyStore, Stream certificateStream)
        {
            /*
             * First read the certificate ring into memory, searching
             * for the primary signature on the key used for revocation. 
             */
            PgpObjectFactory objectFactory = new PgpObjectFactory(PgpUtilities.GetDecoderStream(certificateStream));

            PgpSignature certificateSignature = null;
            PgpPublicKeyRing pubRing = null;

            PgpObject obj;
            while ((obj = objectFactory.NextPgpObject()) != null)
            {
                if (obj is PgpSignatureList)
                {
                    PgpSignatureList certificateSignatures = (PgpSignatureList)obj;
                    for (int i = 0; i < certificateSignatures.Count; i++)
                    {
                        certificateSignature = certificateSignatures[i];

                        if (certificateSignature.SignatureType == PgpSignature.KeyRevocation)
                        {
                            PgpSignatureSubpacketVector unhashed = certificateSignature.GetUnhashedSubPackets();
                            SignatureSubpacket subpacket = unhashed.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);

                            // sometimes the issuer tag is not present - defer to later tests
                            if (subpacket != null)
                            {
                                IssuerKeyId revokerKey = new IssuerKeyId(subpacket.IsCritical(), false, subpacket.GetData());

                                // ContainsKey guards the lookup so an issuer id from the
                                // certificate that the store does not hold is skipped rather than
                                // looked up.
                                if (keyStore.ContainsKey(revokerKey.KeyId))
                                {
                                    PgpPublicKeyRing candidate = keyStore.FindPublicKeyRing(revokerKey.KeyId);
                                    // The signature must verify against the master key of the ring
                                    // found for the issuer id. When the id belongs to a subkey,
                                    // verification is against that ring's master, not the subkey.
                                    if (candidate != null && VerifyRevocationSignature(certificateSignature, candidate.GetPublicKey()))
                                    {
                                        pubRing = candidate;
                                    }
                                }
                            }
                        }
                        else if (certificateSignature.SignatureType == PgpSignature.SubkeyRevocation)
                        {
                            PgpSignatureSubpacketVector unhashed = certificateSignature.GetUnhashedSubPackets();
                            SignatureSubpacket subpacket = unhashed.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);

                            // sometimes the issuer tag is not present - defer to later tests
                            if (subpacket != null)
                            {
                                IssuerKeyId revokerKey = new IssuerKeyId(subpacket.IsCritical(), false, subpacket.GetData());

                                if (keyStore.ContainsKey(revokerKey.KeyId))
                                {
                                    PgpPublicKeyRing candidate = keyStore.FindPublicKeyRing(revokerKey.KeyId);
                                    if (candidate != null && VerifyRevocationSignature(certificateSignature, candidate.GetPublicKey()))
                                    {
                                        pubRing = candidate;
                                    }
                                }
                            }
                        }

                        // The first verified candidate wins, and certificateSignature still refers
                        // to the signature that matched.
                        if (pubRing != null)
                        {
                            break;
                        }
                    }
                }

                if (pubRing != null)
                {
                    break;
                }
            }

            // The method throws instead of returning null, so callers only see null if this
            // changes.
            if (pubRing == null)
            {
                throw new WrongPublicKeyException("No key was found in the KeyStore matching the revocation certificate Issuer ID");
            }

            // The certificate is attached to the master key of the matched ring, whatever the
            // issuer id pointed at.
            PgpPublicKey changedPublicKey = PgpPublicKey.AddCertification(pubRing.GetPublicKey(), certificateSignature);
            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubRing.GetPublicKey());
            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, changedPublicKey);

            return pubRing;
        }

        /// <summary>
        /// Checks that a revocation signature was made by the given key over that key
        /// </summary>
        private static bool VerifyRevocationSignature(PgpSignature signature, PgpPublicKey key)
        {
            try
            {
                // InitVerify must precede VerifyCertification. The one-argument form checks a
                // signature made over the key itself, which is the shape of a key revocation.
                signature.InitVerify(key);
                return signature.VerifyCertification(key);
            }
            catch (PgpException)
            {
                // Only PgpException is turned into false, so a malformed or wrong-key signature
                // just fails to match. Other exception types still propagate.
                return false;
            }
        }

        /// <summary>
        /// Internal helper method that revokes an user id signature
        /// </summary>
        /// <param name="pubRing">The public key ring</param>
        /// <param name="secRing">The private key ring of the owner of the public key ring</param>
        /// <param name="privateKeyPassword">The password for the private key ring</param>
        /// <param name="userId">The user id that should be revoked</param>
        /// <param name="reason">Reason of revocation</param>
        /// <param name="description">A humen readable description of the revocation</param>
        /// <returns>Returns the public key ring passed as parameter with the specified user id revoked</returns>
        private PgpPublicKeyRing RevokeUserIdHelper(PgpPublicKeyRing pubRing, PgpSecretKeyRing secRing, string privateKeyPassword,
            string userId, byte reason, string description)
        {
            PgpSignatureSubpacketGeneratorExtended hashedGenerator = new PgpSignatureSubpacketGeneratorExtended();
            hashedGenerator.SetSignatureCreationTime(false, System.DateTime.UtcNow);
            hashedGenerator.SetRevocationReason(false, reason, description);

            PgpSignatureSubpacketGeneratorExtended unhashedGenerator = new PgpSignatureSubpacketGeneratorExtended();
            // The issuer is the public ring's master key id, so the secret ring is expected to
            // belong to that same key.
            unhashedGenerator.SetIssuerKeyID(false, pubRing.GetPublicKey().KeyId);

            PgpSignatureGenerator sigGenerator = new PgpSignatureGenerator(pubRing.GetPublicKey().Algorithm, HashAlgorithmTag.Sha1);

            // CertificationRevocation revokes the certification binding the user id to the master
            // key.
            sigGenerator.InitSign(PgpSignature.CertificationRevocation, BaseLib.ExtractPrivateKey(secRing.GetSecretKey(), privateKeyPassword));

            sigGenerator.SetHashedSubpackets(hashedGenerator.Generate());
            sigGenerator.SetUnhashedSubpackets(unhashedGenerator.Generate());

            // The signature covers the user id together with the master key. A user id not on the
            // key is still signed, and the signature is attached under that id.
            PgpSignature signature = sigGenerator.GenerateCertification(userId, pubRing.GetPublicKey());
            // The revocation is attached under the given user id on the master key.
            PgpPublicKey changedPublicKey = PgpPublicKey.AddCertification(pubRing.GetPublicKey(), userId, signature);
            // Rings are immutable, so the ring is rebuilt with the updated master key.
            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, changedPublicKey);
            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, changedPublicKey);

            return pubRing;
        }

        /// <summary>
        /// Revokes a key signed by its "Designated Revoker"
        /// </summary>
        /// <param name="pubRing">The public key to be revoked</param>
        /// <param name="revokerRing">The private key of the "Designated Revoker" to be used to revoke the pubRing public key</param>
        /// <param name="revokerPassword">The password of the revokerRing private key</param>
        /// <param name="reason">Reason of revocation</param>
        /// <param name="description">A humen readable description of the revocation</param>
        /// <returns>Returns the revoked public key</returns>
        private PgpPublicKeyRing RevokeWithDisignatedRevokerHelper(PgpPublicKeyRing pubRing, PgpSecretKeyRing revokerRing, string revokerPassword,
            byte reason, string description)
        {
            // iterate trough the direct key signatures of the targeted key
            // and find the one that names the revoker key as designated revoker
            bool revSigFound = false;

            // Only direct-key signatures are searched, which is the type
            // InternalAssignDesignatedRevoker writes the revocation-key subpacket into.
            System.Collections.IEnumerator signatures = pubRing.GetPublicKey().GetSignaturesOfType(PgpSignature.DirectKey).GetEnumerator();

            // The loop stops at the first direct-key signature naming this revoker, and later ones
            // are not examined.
            while ((signatures.MoveNext() == true) && (revSigFound == false))
            {
                PgpSignature pgpSig = (PgpSignature)signatures.Current;

                // grab the hashed subpackets
                PgpSignatureSubpacketVector vector = pgpSig.GetHashedSubPackets();

                // check if that signature was issued with 'designated revoker' subpacket
                SignatureSubpacket subpacket = vector.GetSubpacket(SignatureSubpacketTag.RevocationKey);
                // The revocation-key subpacket is read from the hashed area, matching where
                // InternalAssignDesignatedRevoker sets it.
                if (subpacket != null)
                {
                    RevocationKey revoker = new RevocationKey(subpacket.IsCritical(), subpacket.GetData());

                    // see if this is the right revoker
                    byte[] revokersFingerprint = revoker.GetFingerprint();
                    byte[] revKeysFingerprint = revokerRing.GetPublicKey().GetFingerprint();

                    // check if key's fingerprint matches
                    if (revokersFingerprint.Length == revKeysFingerprint.Length)
                    {
                        bool fingerprintMatches = true;
                        for (int i = 0; i < revokersFingerprint.Length; ++i)
                        {
                            if (revokersFingerprint[i] != revKeysFingerprint[i])
                            {
                                fingerprintMatches = false;
                                break;
                            }
                        }

                        // The whole fingerprint must match byte for byte; a matching key id alone
                        // is not enough.
                        revSigFound = fingerprintMatches;
                    }
                }

                // break if we found the right revSig
                if (revSigFound == true)
                {
                    break;
                }
            }

            // if we didn't find the signature in the targeted public key, we cannot
            // revoke this key with chosen revoker key
            if (revSigFound == false)
            {
                // The message shows the revoker fingerprint as hex, which is what was compared.
                throw new PgpException("Target key has no designated revoker signature with fingerprint: " +
                    BaseLib.UTF8GetString(Org.BouncyCastle.Utilities.Encoders.Hex.Encode(revokerRing.GetPublicKey().GetFingerprint())));
            }

            PgpSignatureSubpacketGeneratorExtended hashedGenerator = new PgpSignatureSubpacketGeneratorExtended();
            hashedGenerator.SetSignatureCreationTime(false, DateTime.UtcNow);
            hashedGenerator.SetRevocationReason(false, reason, description);

            PgpSignatureSubpacketGeneratorExtended unhashedGenerator = new PgpSignatureSubpacketGeneratorExtended();
            // The issuer is the revoker's key id, not the target's, so readers can find the
            // revoker's key to verify it.
            unhashedGenerator.SetIssuerKeyID(false, revokerRing.GetPublicKey().KeyId);

            PgpSignatureGenerator sigGenerator = new PgpSignatureGenerator(revokerRing.GetPublicKey().Algorithm, HashAlgorithmTag.Sha1);

            // This is a KeyRevocation made with the revoker's secret key over the target ring's
            // master key. Whether it is honored depends on the designated-revoker signature found
            // above.
            sigGenerator.InitSign(PgpSignature.KeyRevocation, BaseLib.ExtractPrivateKey(revokerRing.GetSecretKey(), revokerPassword));
            sigGenerator.SetHashedSubpackets(hashedGenerator.Generate());
            sigGenerator.SetUnhashedSubpackets(unhashedGenerator.Generate());

            PgpSignature certification = sigGenerator.GenerateCertification(pubRing.GetPublicKey());
            PgpPublicKey changedPublicKey = PgpPublicKey.AddCertification(pubRing.GetPublicKey(), certification);
            // The new ring replaces the master key with the copy carrying the revoker's signature.
            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubRing.GetPublicKey());
            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, changedPublicKey);

            return pubRing;
        }
    }
}

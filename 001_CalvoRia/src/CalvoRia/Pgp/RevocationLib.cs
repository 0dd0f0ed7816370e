using System;
using System.IO;
using System.Collections;

using Org.BouncyCastle.Bcpg;

using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;

using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;

using IssuerKeyId = Org.BouncyCastle.Bcpg.Sig.IssuerKeyId;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// This class provides full set of methods for working 
    /// with revocation certificates and key revocations
    /// </summary>
    [Serializable]
    public class RevocationLib
    {
        #region Revocation Constants
        /// <summary>
        /// No reason specified (key revocations or cert revocations)
        /// </summary>
        public const byte REASON_NO_REASON = 0x00;

        /// <summary>
        /// Key is superseded (key revocations)
        /// </summary>
        public const byte REASON_KEY_SUPERSEDED = 0x01;

        /// <summary>
        /// Key material has been compromised (key revocations)
        /// </summary>
        public const byte REASON_KEY_COMPROMISED = 0x02;

        /// <summary>
        /// Key is retired and no longer used (key revocations)
        /// </summary>
        public const byte REASON_KEY_NO_LONGER_USED = 0x03;

        /// <summary>
        ///  User ID information is no longer valid (cert revocations)
        /// </summary>
        public const byte REASON_USER_NO_LONGER_USED = 0x20;
        #endregion Revocation Constants

        /// <summary>
        /// Creates a new instance of RevocationLib Class
        /// </summary>
        public RevocationLib()
            : base()
        {
        }

        #region Revocation Certificate Methods

        /// <summary>
        /// Creates a  revocation certificate with all the input data that is supplied and 
        /// returns it as an ASCII string
        /// </summary>
        /// <param name="privateKeyFile">The file with the private key to use for creating the certificate</param>
        /// <param name="privateKeyPassword">The password to private part of the key</param>
        /// <param name="reason">The reason for creating the revocation certificate</param>
        /// <param name="description">
        /// Optional parameter. If specified it should give a description
        /// on the reason for creating the revocation certificate.
        /// If not used an empty string or null should be passed.
        /// </param>
        /// <returns>The revocation certificate as a string </returns>
        public String CreateRevocationCertificateText(String privateKeyFile, String privateKeyPassword, Byte reason, String description)
        {
            // Only the first secret key ring in the file is used. A file holding several keys
            // revokes the first one.
            PgpSecretKeyRing certKey = LoadSecretKeyRingFromFile(privateKeyFile);

            // The certificate is only returned. The key file itself is not changed.
            return CreateRevocationCertificateHelper(certKey, privateKeyPassword, reason, description);
        }

        /// <summary>
        /// Creates a revocation certificate with all the input data that is supplied and 
        /// returns it as an ASCII string
        /// </summary>
        /// <param name="keyStore">The formatted keyring that holds the private key</param>
        /// <param name="keyId">The key ID of the public key that this certificate is going to belong to</param>
        /// <param name="privateKeyPassword">The password to private part of the key</param>
        /// <param name="reason">The reason for creating the revocation certificate</param>
        /// <param name="description">
        /// Optional parameter. If specified it should give a description
        /// on the reason for creating the revocation certificate.
        /// If not used an empty string or null should be passed.
        /// </param>
        /// <returns>The revocation certificate as a string</returns>
        public String CreateRevocationCertificateText(KeyStore keyStore, Int64 keyId, String privateKeyPassword, Byte reason, String description)
        {
            // The certificate is made for the master key of the ring found by keyId, even if keyId
            // names a subkey.
            PgpSecretKeyRing certKey = keyStore.FindSecretKeyRing(keyId);

            return CreateRevocationCertificateHelper(certKey, privateKeyPassword, reason, description);
        }

        /// <summary>
        /// Creates a revocation certificate with all the input data that is supplied and 
        /// returns it as an ASCII string
        /// </summary>
        /// <param name="keyStore">The formatted keyring that holds the private key</param>
        /// <param name="userId">The user ID of the public key that this certificate is going to belong to</param>
        /// <param name="privateKeyPassword">The password to private part of the key</param>
        /// <param name="reason">The reason for creating the revocation certificate</param>
        /// <param name="description">
        /// Optional parameter. If specified it should give a description
        /// on the reason for creating the revocation certificate.
        /// If not used an empty string or null should be passed.
        /// </param>
        /// <returns>The revocation certificate as a string</returns>
        public String CreateRevocationCertificateText(KeyStore keyStore, String userId, String privateKeyPassword, Byte reason, String description)
        {
            PgpSecretKeyRing certKey = keyStore.FindSecretKeyRing(userId);

            return CreateRevocationCertificateHelper(certKey, privateKeyPassword, reason, description);
        }

        /// <summary>
        /// Creates a revocation certificate with all the input data that is supplied and 
        /// saves it in a file
        /// </summary>
        /// <param name="privateKeyFile">The file with the private key to use for creating the certificate</param>
        /// <param name="privateKeyPassword">The password to private part of the key</param>
        /// <param name="reason">The reason for creating the revocation certificate</param>
        /// <param name="description">
        /// Optional parameter. If specified it should give a description
        /// on the reason for creating the revocation certificate.
        /// If not used an empty string or null should be passed.
        /// </param>
        /// <param name="outputFileName">Output file name where the revocation certificate should be saved</param>
        public void CreateRevocationCertificateInFile(String privateKeyFile, String privateKeyPassword, Byte reason, String description, String outputFileName)
        {
            String cert = CreateRevocationCertificateText(privateKeyFile, privateKeyPassword, reason, description);

            // File.Create overwrites any existing file of that name.
            using (Stream revocationCertificate = File.Create(outputFileName))
            {
                // The certificate text is armored and therefore ASCII, so ASCII encoding writes it
                // unchanged.
                Byte[] certBytes = BaseLib.AsciiGetBytes(cert);
                revocationCertificate.Write(certBytes, 0, certBytes.Length);
            }
        }

        /// <summary>
        /// Creates a revocation certificate with all the input data that is supplied and 
        /// saves it in a file
        /// </summary>
        /// <param name="keyStore">The formatted keyring that holds the private key</param>
        /// <param name="keyId">The key ID of the public key that this certificate is going to belong to</param>
        /// <param name="privateKeyPassword">The password to private part of the key</param>
        /// <param name="reason">The reason for creating the revocation certificate</param>
        /// <param name="description">
        /// Optional parameter. If specified it should give a description
        /// on the reason for creating the revocation certificate.
        /// If not used an empty string or null should be passed.
        /// </param>
        /// <param name="outputFileName">Output file name where the revocation certificate should be saved</param>
        public void CreateRevocationCertificateInFile(KeyStore keyStore, Int64 keyId, String privateKeyPassword, Byte reason, String description, String outputFileName)
        {
            String cert = CreateRevocationCertificateText(keyStore, keyId, privateKeyPassword, reason, description);

            using (Stream revocationCertificate = File.Create(outputFileName))
            {
                Byte[] certBytes = BaseLib.AsciiGetBytes(cert);
                revocationCertificate.Write(certBytes, 0, certBytes.Length);
            }
        }

        /// <summary>
        /// Creates a revocation certificate with all the input data that is supplied and 
        /// saves it in a file
        /// </summary>
        /// <param name="keyStore">The formatted keyring that holds the private key</param>
        /// <param name="userId">The user ID of the public key that this certificate is going to belong to</param>
        /// <param name="privateKeyPassword">The password to private part of the key</param>
        /// <param name="reason">The reason for creating the revocation certificate</param>
        /// <param name="description">
        /// Optional parameter. If specified it should give a description
        /// on the reason for creating the revocation certificate.
        /// If not used an empty string or null should be passed.
        /// </param>
        /// <param name="outputFileName">Output file name where the revocation certificate should be saved</param>
        public void CreateRevocationCertificateInFile(KeyStore keyStore, String userId, String privateKeyPassword, Byte reason, String description, String outputFileName)
        {
            String cert = CreateRevocationCertificateText(keyStore, userId, privateKeyPassword, reason, description);

            using (Stream revocationCertificate = File.Create(outputFileName))
            {
                Byte[] certBytes = BaseLib.AsciiGetBytes(cert);
                revocationCertificate.Write(certBytes, 0, certBytes.Length);
            }
        }
        #endregion Revocation Certificate Methods

        #region Designated Revoker Methods

        /// <summary>
        /// Designates the key with leftmost pub key from the right as Designated Revoker 
        /// for the pub key on the left of the parameters. Basically the key from the 
        /// revoker public key file is the one that will be used to revoke the key from the 
        /// public key file. The public key file is overwritten with the updated key.
        /// </summary>
        /// <param name="publicKeyFileName">File containing the public key for which we want to designate revoker</param>
        /// <param name="privateKeyFileName">File containing the private key of the key for which we want to designate revoker</param>
        /// <param name="privateKeyPassword">The password to the private key</param>
        /// <param name="revokerPublicKeyFileName">File containing the public key which we want to designate as revoker</param>
        public void AssignDesignatedRevoker(String publicKeyFileName, String privateKeyFileName, String privateKeyPassword, String revokerPublicKeyFileName)
        {
            // The first key ring in each file is used, so files with several keys act on the first
            // one.
            PgpPublicKeyRing pubKey = LoadPublicKeyRingFromFile(publicKeyFileName);
            PgpSecretKeyRing privKey = LoadSecretKeyRingFromFile(privateKeyFileName);
            PgpPublicKeyRing revokerPubKey = LoadPublicKeyRingFromFile(revokerPublicKeyFileName);

            // The armor format is read before the file is overwritten below, so the rewritten file
            // keeps its original armored or binary form.
            Boolean isPubKeyAsciiArmored = IsAsciiArmored(publicKeyFileName);

            pubKey = InternalAssignDesignatedRevoker(pubKey, privKey, privateKeyPassword, revokerPubKey);

            // write the output file over the original public keyring file
            KeyStore.ExportPublicKeyRing(pubKey, publicKeyFileName, isPubKeyAsciiArmored);
        }

        /// <summary>
        /// Designates the key with leftmost pub key from the right as Designated Revoker 
        /// for the pub key on the left of the parameters. Basically the key from the 
        /// second parameter is the one that will be used to revoke the key from the 
        /// first parameter 
        /// </summary>
        /// <param name="keyStore">The formatted key store that contains the key rings for the key identified by the fisrt keyId</param>
        /// <param name="keyId">The keyId of the key for which we want to designate revoker</param>
        /// <param name="privateKeyPassword">The password to the private part of the key that is going to be revoked</param>
        /// <param name="revokerKeyId">The keyId of the key which we want to designate as revoker</param>
        public void AssignDesignatedRevoker(KeyStore keyStore, Int64 keyId, String privateKeyPassword, Int64 revokerKeyId)
        {
            // The public and secret rings are both looked up by the same keyId, so both must be
            // present in the store.
            PgpPublicKeyRing pubKey = keyStore.FindPublicKeyRing(keyId);
            PgpSecretKeyRing privKey = keyStore.FindSecretKeyRing(keyId);

            // Only the revoker's public key is needed. Its secret key is used later, when it
            // actually revokes.
            PgpPublicKeyRing revokerPubKey = keyStore.FindPublicKeyRing(revokerKeyId);

            pubKey = InternalAssignDesignatedRevoker(pubKey, privKey, privateKeyPassword, revokerPubKey);

            // The store copy is replaced. The secret ring is not changed.
            keyStore.ReplacePublicKeyRing(pubKey);
        }

        /// <summary>
        /// Designates the key with leftmost pub key from the right as Designated Revoker 
        /// for the pub key on the left of the parameters. Basically the key from the 
        /// second parameter is the one that will be used to revoke the key from the 
        /// first parameter 
        /// </summary>
        /// <param name="keyStore">The formatted key store that contains the key rings for the key identified by the fisrt keyId</param>
        /// <param name="userId">The userId (Can be a partial UserID or a complete UserID) of the key for which we want to designate revoker</param>
        /// <param name="privateKeyPassword">The password to the private part of the key that is going to be revoked</param>
        /// <param name="revokerUserId">The UserID (must be complete) of the key which we want to designate as revoker</param>
        public void AssignDesignatedRevoker(KeyStore keyStore, String userId, String privateKeyPassword, String revokerUserId)
        {
            // Both rings are looked up by the same userId.
            PgpPublicKeyRing pubKey = keyStore.FindPublicKeyRing(userId);
            PgpSecretKeyRing privKey = keyStore.FindSecretKeyRing(userId);

            PgpPublicKeyRing revokerPubKey = keyStore.FindPublicKeyRing(revokerUserId);

            pubKey = InternalAssignDesignatedRevoker(pubKey, privKey, privateKeyPassword, revokerPubKey);

            keyStore.ReplacePublicKeyRing(pubKey);
        }

        #endregion
        #region Private revocation methods

        /// <summary>
        /// Specialized method that tries to locate the FIRST available public key ring 
        /// in the specified file
        /// </summary>
        /// <param name="fileName">Name of the file to search</param>
        /// <returns>The first available key ring</returns>
        private PgpPublicKeyRing LoadPublicKeyRingFromFile(String fileName)
        {
            PgpPublicKeyRing result = null;
            using (FileStream pubKeyFile = File.OpenRead(fileName))
            {
                // get the collection from the file
                PgpPublicKeyRingBundle bundle = BaseLib.CreatePgpPublicKeyRingBundle(pubKeyFile);

                // just give back the first key ring from the file
                IEnumerator enumerator = bundle.GetKeyRings().GetEnumerator();
                // An empty bundle leaves result null, and the method throws below instead of
                // returning null.
                if (enumerator.MoveNext())
                {
                    result = (PgpPublicKeyRing)enumerator.Current;
                }
            }

            if (result == null)
            {
                throw new WrongPublicKeyException("No public key found in the specified source.");
            }

            return result;
        }

        /// <summary>
        /// Specialized method that checks if the specified file is a ASCII armored file
        /// or a binary file
        /// </summary>
        /// <param name="fileName">Name of the file to check</param>
        /// <returns>Boolean result from the check</returns>
        private Boolean IsAsciiArmored(String fileName)
        {
            using (Stream input = File.OpenRead(fileName))
            {
                // GetDecoderStream returns an ArmoredInputStream only when the data starts as
                // armored text. Otherwise the data is treated as binary.
                Stream inputStream = PgpUtilities.GetDecoderStream(input);

                return inputStream is ArmoredInputStream;
            }
        }

        /// <summary>
        /// Specialized method that tries to locate the FIRST available secret key ring 
        /// in the specified file.
        /// </summary>
        /// <param name="fileName">Name of the file to search</param>
        /// <returns>The first available key ring</returns>
        private PgpSecretKeyRing LoadSecretKeyRingFromFile(String fileName)
        {
            PgpSecretKeyRing result = null;

            // read the private key 
            using (Stream privKeyFile = File.OpenRead(fileName))
            {
                // get the collection from the file
                PgpSecretKeyRingBundle secBundle = BaseLib.CreatePgpSecretKeyRingBundle(privKeyFile, String.Empty);

                // just give back the first key ring from the file
                IEnumerator enumerator = secBundle.GetKeyRings().GetEnumerator();
                // An empty bundle leaves result null, which is turned into
                // WrongPrivateKeyException below.
                if(enumerator.MoveNext())
                {
                    result = (PgpSecretKeyRing)enumerator.Current;
                }
            }

            if (result == null)
            {
                throw new WrongPrivateKeyException("No private key found in the specified source.");
            }

            return result;
        }

        /// <summary>
        /// Designates the key with leftmost pub key from the right as Designated Revoker 
        /// for the pub key on the left of the parameters. Basically the key from the 
        /// second parameter is the one that will be used to revoke the key from the 
        /// first parameter 
        /// </summary>
        /// <param name="publicKey">The key ring containing the public key for which we want to designate revoker</param>
        /// <param name="privateKey">The key ring containing the secret key of the key for which we want to designate revoker</param>
        /// <param name="privateKeyPassword">The password to the private part of that secret key</param>
        /// <param name="revokerPublicKey">The key ring containing the public key which we want to designate as revoker</param>
        /// <returns>The modified pub key ring with signature for designating revoker</returns>
        private PgpPublicKeyRing InternalAssignDesignatedRevoker(PgpPublicKeyRing publicKey, PgpSecretKeyRing privateKey, 
            String privateKeyPassword, PgpPublicKeyRing revokerPublicKey)
        {
            // Create a custom subpacket vector with itssuer information
            PgpSignatureSubpacketGeneratorExtended subpacketSigGen = new PgpSignatureSubpacketGeneratorExtended();
            // The creation time is taken from UTC, so the stored timestamp does not depend on the
            // local time zone.
            subpacketSigGen.SetSignatureCreationTime(false, DateTime.UtcNow);
            // Marks this direct-key signature as non-revocable, so the revoker designation cannot
            // later be withdrawn by revoking the signature.
            subpacketSigGen.SetRevocable(false, false);

            // Add Designated Revoker creation sub packet
            subpacketSigGen.SetRevocationKey(false, (Byte)revokerPublicKey.GetPublicKey().Algorithm, revokerPublicKey.GetPublicKey().GetFingerprint());

            // The issuer ID is placed in the unhashed area, which is where
            // RevokeWithDisignatedRevokerHelper and the certificate readers look for it.
            PgpSignatureSubpacketGeneratorExtended unHashedSG = new PgpSignatureSubpacketGeneratorExtended();
            unHashedSG.SetIssuerKeyID(false, publicKey.GetPublicKey().KeyId);

            // The signature is made with the owner's own secret key, so the designation is
            // self-signed by the key that receives it.
            PgpSignatureGenerator sGen = new PgpSignatureGenerator(privateKey.GetPublicKey().Algorithm, HashAlgorithmTag.Sha1);
            // DirectKey is the signature type that RevokeWithDisignatedRevokerHelper later
            // searches for.
            sGen.InitSign((Int32)PgpSignature.DirectKey, BaseLib.ExtractPrivateKey(privateKey.GetSecretKey(), privateKeyPassword));

            sGen.SetHashedSubpackets(subpacketSigGen.Generate());
            sGen.SetUnhashedSubpackets(unHashedSG.Generate());

            // The certification is over the master key only, so the designation applies to the
            // whole key.
            PgpSignature directSignature = sGen.GenerateCertification(publicKey.GetPublicKey());

            // add the created signature to the public key
            PgpPublicKey certifiedPublicKey = PgpPublicKey.AddCertification(publicKey.GetPublicKey(), directSignature);

            // remove the previous version of the public key from the public key ring
            publicKey = PgpPublicKeyRing.RemovePublicKey(publicKey, publicKey.GetPublicKey());

            // replace it with the signed version of the public key
            publicKey = PgpPublicKeyRing.InsertPublicKey(publicKey, certifiedPublicKey);

            return publicKey;
        }

        /// <summary>
        /// Revokes the specified key (master key or subkey) of the key ring
        /// </summary>
        /// <param name="pubRing">Public key ring containing the key</param>
        /// <param name="pubKey">The key which we want to revoke</param>
        /// <param name="privKey">Secret key ring used to sign the revocation</param>
        /// <param name="privateKeyPassword">The password to the private part of the key</param>
        /// <param name="reason">The reason id for the revocation</param>
        /// <param name="description">The description for the revocation, could be empty or null</param>
        /// <returns>The updated public key ring</returns>
        private PgpPublicKeyRing RevokeKeyHelper(PgpPublicKeyRing pubRing, PgpPublicKey pubKey, PgpSecretKeyRing privKey, String privateKeyPassword, Byte reason, String description)
        {
            // Create a custom subpacket vector with itssuer information
            PgpSignatureSubpacketGeneratorExtended subpacketSigGen = new PgpSignatureSubpacketGeneratorExtended();
            // A fresh creation time is set, so each revocation gets its own timestamp.
            subpacketSigGen.SetSignatureCreationTime(false, DateTime.UtcNow);

            // Add Reason for revocation packet
            subpacketSigGen.SetRevocationReason(false, reason, description);

            PgpSignatureSubpacketGeneratorExtended unHashedSG = new PgpSignatureSubpacketGeneratorExtended();
            // The issuer is the secret key of privKey, which can differ from pubKey when pubKey is
            // a subkey.
            unHashedSG.SetIssuerKeyID(false, privKey.GetSecretKey().KeyId);

            PgpSignatureGenerator sGen = new PgpSignatureGenerator(privKey.GetPublicKey().Algorithm, HashAlgorithmTag.Sha1);

            // master keys and subkeys use different revocation signature types
            if (pubKey.IsMasterKey)
            {
                sGen.InitSign((Int32)PgpSignature.KeyRevocation, BaseLib.ExtractPrivateKey(privKey.GetSecretKey(), privateKeyPassword));
            }
            else
            {
                sGen.InitSign((Int32)PgpSignature.SubkeyRevocation, BaseLib.ExtractPrivateKey(privKey.GetSecretKey(), privateKeyPassword));
            }

            sGen.SetHashedSubpackets(subpacketSigGen.Generate());
            sGen.SetUnhashedSubpackets(unHashedSG.Generate());

            PgpSignature certification = sGen.GenerateCertification(pubKey);

            // add the revocation to the public key
            pubKey = PgpPublicKey.AddCertification(pubKey, certification);

            // remove the previous version of the public key from the public key ring
            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubKey);

            // replace it with the revoked version of the public key
            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, pubKey);

            return pubRing;
        }

        /// <summary>
        /// Creates a revocation certificate with all the input data that is supplied and 
        /// returns it as an ASCII string
        /// </summary>
        /// <param name="certKey">Private key used to generate the revocation certificate</param>
        /// <param name="privateKeyPassword">The password to private part of the key</param>
        /// <param name="reason">The reason for creating the revocation certificate</param>
        /// <param name="description">
        /// Optional parameter. If specified it should give a description
        /// on the reason for creating the revocation certificate.
        /// If not used an empty string or null should be passed.
        /// </param>
        /// <returns>The revocation certificate as a string </returns>
        private String CreateRevocationCertificateHelper(PgpSecretKeyRing certKey, String privateKeyPassword, Byte reason, String description)
        {
            // Create a custom subpacket vector with itssuer information
            PgpSignatureSubpacketGeneratorExtended subpacketSigGen = new PgpSignatureSubpacketGeneratorExtended();
            subpacketSigGen.SetSignatureCreationTime(false, DateTime.UtcNow);

            // Add Reason for revocation packet
            subpacketSigGen.SetRevocationReason(false, reason, description);

            PgpSignatureSubpacketGeneratorExtended unHashedSG = new PgpSignatureSubpacketGeneratorExtended();
            // The issuer ID is written unhashed. RevokeKeyWithRevocationCertificateHelper reads it
            // from that same place when the certificate is applied later.
            unHashedSG.SetIssuerKeyID(false, certKey.GetPublicKey().KeyId);

            PgpSignatureGenerator sGen = new PgpSignatureGenerator(certKey.GetPublicKey().Algorithm, HashAlgorithmTag.Sha1);
            // The certificate is always a key revocation of the master key of certKey.
            sGen.InitSign((Int32)PgpSignature.KeyRevocation, BaseLib.ExtractPrivateKey(certKey.GetSecretKey(), privateKeyPassword));

            sGen.SetHashedSubpackets(subpacketSigGen.Generate());
            sGen.SetUnhashedSubpackets(unHashedSG.Generate());

            // The signature is produced now but is not attached to the key. It only takes effect
            // when it is applied through one of the RevokeKeyWithRevocationCertificate methods.
            PgpSignature certification = sGen.GenerateCertification(certKey.GetPublicKey());

            // get the signature packets in a binary form
            using (MemoryStream memStream = new MemoryStream())
            {
                // The armored stream must be closed before reading memStream, because closing
                // writes the armor trailer and checksum.
                ArmoredOutputStream armorStream = new ArmoredOutputStream(memStream);

                certification.Encode(armorStream);
                armorStream.Close();

                // Armored output contains only ASCII, so the ASCII decoding loses nothing.
                String resultText = BaseLib.AsciiGetString(memStream.ToArray());

                // change the PGP SIGNATURE header in revocation 
                // certificate to PUBLIC key block
                resultText = resultText.Replace(@"-----BEGIN PGP SIGNATURE-----", @"-----BEGIN PGP PUBLIC KEY BLOCK-----");
                resultText = resultText.Replace(@"-----END PGP SIGNATURE-----", @"-----END PGP PUBLIC KEY BLOCK-----");

                return resultText;
            }
        }

        /// <summary>
        /// Revokes the key when a revocation certificate is given in the form of
        /// a stream, as input parameter
        /// </summary>
        /// <param name="pubRing">Public key ring containing the key</param>
        /// <param name="certificateStream">The stream with the revocation certificate</param>
        /// <returns>The updated public key ring</returns>
        private PgpPublicKeyRing RevokeKeyWithRevocationCertificateHelper(PgpPublicKeyRing pubRing, Stream certificateStream)
        {
            // decode the armor of the certificate
            certificateStream = PgpUtilities.GetDecoderStream(certificateStream);

            // read the certification value
            PgpObjectFactory factory = new PgpObjectFactory(certificateStream);

            PgpSignature certification = null;

            // Find the certification that is meant for this key. We will look
            // for an Issuer key ID subpacket to find out what is the issuer key 
            // we are searching for.
            Boolean match = false;
            PgpObject pgpObject;
            // The loop keeps reading packets until a verified match is found or the stream ends.
            // The signature list's inner loop breaks on a match, and then this condition stops the
            // outer loop too.
            while ((certification == null || (match == false)) && (pgpObject = factory.NextPgpObject()) != null)
            {
                if (pgpObject is PgpSignatureList)
                {
                    // Get the signature 
                    PgpSignatureList signatures = (PgpSignatureList)pgpObject;
                    for (int index = 0; index < signatures.Count; index++)
                    {
                        // certification always holds the last signature examined. It is only used
                        // when match is true, so on a miss its value does not matter.
                        certification = signatures[index];
                        if (certification.SignatureType == PgpSignature.KeyRevocation)
                        {
                            // The issuer key ID is read from the unhashed subpackets because the
                            // certificates created in this class put it there (see
                            // CreateRevocationCertificateHelper).
                            PgpSignatureSubpacketVector hashed = certification.GetUnhashedSubPackets();
                            SignatureSubpacket issuerKeyIdPacket = hashed.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);

                            // let's see if the issuer key id matches the key id of the
                            // public key ring
                            if (issuerKeyIdPacket != null)
                            {
                                IssuerKeyId issuerKeyID = new IssuerKeyId(issuerKeyIdPacket.IsCritical(), issuerKeyIdPacket.GetData());
                                // A matching issuer ID alone is not enough. The signature must
                                // also verify against this ring, so a forged or foreign
                                // certificate that names the same key ID is skipped.
                                if (issuerKeyID.KeyId == pubRing.GetPublicKey().KeyId && VerifyRevocationSignature(pubRing, certification))
                                {
                                    match = true;
                                }
                            }
                        }
                        else if (certification.SignatureType == PgpSignature.SubkeyRevocation)
                        {
                            // This is the same issuer lookup as for key revocations. Subkey
                            // revocations are accepted here as well, and VerifyRevocationSignature
                            // also tries the ring's subkeys for them.
                            PgpSignatureSubpacketVector hashed = certification.GetUnhashedSubPackets();
                            SignatureSubpacket issuerKeyIdPacket = hashed.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);

                            // let's see if the issuer key id matches the key id of the
                            // public key ring
                            if (issuerKeyIdPacket != null)
                            {
                                IssuerKeyId issuerKeyID = new IssuerKeyId(issuerKeyIdPacket.IsCritical(), issuerKeyIdPacket.GetData());
                                if (issuerKeyID.KeyId == pubRing.GetPublicKey().KeyId && VerifyRevocationSignature(pubRing, certification))
                                {
                                    match = true;
                                }
                            }
                        }

                        // if we found a match then get out of here
                        if (match == true)
                        {
                            break;
                        }
                    }
                }
            }

            // if the match is still not found then throw an exception
            if (match == false)
            {
                // This is thrown both when no signature carries an issuer ID for this key and when
                // one does but fails verification.
                throw new PgpException("The supplied revocation certificate has no issuer key id subpacket for key with id: " + pubRing.GetPublicKey().KeyId.ToString("X"));
            }
            else
            {
                // add the revocation to the public key
                PgpPublicKey certifiedPublicKey = PgpPublicKey.AddCertification(pubRing.GetPublicKey(), certification);

                // remove the previous version of the public key from the public key ring
                pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubRing.GetPublicKey());

                // replace it with the revoked version of the public key
                pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, certifiedPublicKey);

                return pubRing;
            }
        }

        /// <summary>
        /// Revokes the key from the key store that matches the issuer of the
        /// revocation certificate given as a stream
        /// </summary>
        /// <param name="keyStore">The key store containing the key</param>
        /// <param name="certificateStream">The stream with the revocation certificate</param>
        /// <returns>The updated public key ring</returns>
        private PgpPublicKeyRing RevokeKeyWithRevocationCertificateHelper(KeyStore keyStore, Stream certificateStream)
        {
            // decode the armor of the certificate
            certificateStream = PgpUtilities.GetDecoderStream(certificateStream);

            // read the certification value
            PgpObjectFactory factory = new PgpObjectFactory(certificateStream);

            PgpSignature certification = null;
            PgpPublicKeyRing pubRing = null;

            // Find the certification that is meant for this key. We will look
            // for an Issuer key ID subpacket to find out what is the issuer key 
            // we are searching for.
            PgpObject pgpObject;
            // Stops as soon as a ring in the store has been found whose keys verify the signature.
            // If the stream runs out first, pubRing stays null and the method throws below.
            while ((certification == null || pubRing == null) && (pgpObject = factory.NextPgpObject()) != null)
            {
                if (pgpObject is PgpSignatureList)
                {
                    // Get the signature 
                    PgpSignatureList signatures = (PgpSignatureList)pgpObject;
                    for (int index = 0; index < signatures.Count; index++)
                    {
                        certification = signatures[index];
                        if (certification.SignatureType == PgpSignature.KeyRevocation)
                        {
                            PgpSignatureSubpacketVector hashed = certification.GetUnhashedSubPackets();
                            SignatureSubpacket issuerKeyIdPacket = hashed.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);

                            // let's see if the issuer key id matches the key id of the
                            // public key ring
                            if (issuerKeyIdPacket != null)
                            {
                                IssuerKeyId issuerKeyID = new IssuerKeyId(issuerKeyIdPacket.IsCritical(), issuerKeyIdPacket.GetData());
                                // Only keys already present in the store are candidates. A
                                // certificate for an unknown key falls through to
                                // WrongPublicKeyException.
                                if (keyStore.ContainsKey(issuerKeyID.KeyId))
                                {
                                    PgpPublicKeyRing candidate = keyStore.FindPublicKeyRing(issuerKeyID.KeyId);
                                    // The ring is accepted only if the signature verifies against
                                    // it. A matching key ID that does not verify leaves pubRing
                                    // null, and the search goes on.
                                    if (VerifyRevocationSignature(candidate, certification))
                                    {
                                        pubRing = candidate;
                                    }
                                }
                            }
                        }
                        else if (certification.SignatureType == PgpSignature.SubkeyRevocation)
                        {
                            PgpSignatureSubpacketVector hashed = certification.GetUnhashedSubPackets();
                            SignatureSubpacket issuerKeyIdPacket = hashed.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);

                            // let's see if the issuer key id matches the key id of the
                            // public key ring
                            if (issuerKeyIdPacket != null)
                            {
                                IssuerKeyId issuerKeyID = new IssuerKeyId(issuerKeyIdPacket.IsCritical(), issuerKeyIdPacket.GetData());
                                if (keyStore.ContainsKey(issuerKeyID.KeyId))
                                {
                                    PgpPublicKeyRing candidate = keyStore.FindPublicKeyRing(issuerKeyID.KeyId);
                                    if (VerifyRevocationSignature(candidate, certification))
                                    {
                                        pubRing = candidate;
                                    }
                                }
                            }
                        }

                        // if we found a match then get out of here
                        if (pubRing != null)
                        {
                            break;
                        }
                    }
                }
            }

            // if the match is still not found then throw an exception
            if (pubRing == null)
            {
                throw new WrongPublicKeyException("No key was found in the KeyStore matching the revocation certificate Issuer ID");
            }
            else
            {
                // add the revocation to the public key
                PgpPublicKey certifiedPublicKey = PgpPublicKey.AddCertification(pubRing.GetPublicKey(), certification);

                // remove the previous version of the public key from the public key ring
                pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubRing.GetPublicKey());

                // replace it with the revoked version of the public key
                pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, certifiedPublicKey);

                return pubRing;
            }
        }

        /// <summary>
        /// Checks that a revocation signature was made by the master key of the key ring
        /// </summary>
        /// <param name="pubRing">Public key ring containing the key</param>
        /// <param name="certification">The revocation signature to check</param>
        /// <returns>True if the signature is valid for a key of the key ring</returns>
        private static Boolean VerifyRevocationSignature(PgpPublicKeyRing pubRing, PgpSignature certification)
        {
            // The master key is tried first. This covers key revocations and subkey revocations
            // that are checked over the master key alone.
            PgpPublicKey masterKey = pubRing.GetPublicKey();

            // Each verification attempt starts with its own InitVerify, so no data hashed by an
            // earlier failed attempt carries over.
            certification.InitVerify(masterKey);
            if (certification.VerifyCertification(masterKey))
            {
                return true;
            }

            // Only subkey revocations go on to the subkeys. A key revocation that fails against
            // the master key returns false.
            if (certification.SignatureType == PgpSignature.SubkeyRevocation)
            {
                foreach (PgpPublicKey key in pubRing.GetPublicKeys())
                {
                    if (key.IsMasterKey)
                    {
                        continue;
                    }

                    certification.InitVerify(masterKey);
                    // The first form checks the signature as made by the master key over the
                    // binding of this subkey.
                    if (certification.VerifyCertification(masterKey, key))
                    {
                        return true;
                    }

                    certification.InitVerify(masterKey);
                    // The second form checks it as a certification over the subkey alone.
                    if (certification.VerifyCertification(key))
                    {
                        return true;
                    }
                }
            }

            // Returns false for an empty ring of subkeys, or when no form verifies.
            return false;
        }

        /// <summary>
        /// Revokes a specified userID of the key
        /// </summary>
        /// <param name="pubRing">Public key ring containing the key</param>
        /// <param name="secRing">Secret key ring containing the secret key for the key we want to revoke</param>
        /// <param name="privateKeyPassword">The password to the private part of the key we want to revoke</param>
        /// <param name="userId">The userId which we want to revoke</param>
        /// <param name="reason">The key revocation reason id</param>
        /// <param name="description">The key revocation description. Could be empty or null</param>
        /// <returns>The updated public key ring</returns>
        private PgpPublicKeyRing RevokeUserIdHelper(PgpPublicKeyRing pubRing, PgpSecretKeyRing secRing, String privateKeyPassword, String userId, Byte reason, String description)
        {
            // Create a custom subpacket vector with itssuer information
            PgpSignatureSubpacketGeneratorExtended subpacketSigGen = new PgpSignatureSubpacketGeneratorExtended();
            subpacketSigGen.SetSignatureCreationTime(false, DateTime.UtcNow);

            // Add Reason for revocation packet
            subpacketSigGen.SetRevocationReason(false, reason, description);

            PgpSignatureSubpacketGeneratorExtended unHashedSG = new PgpSignatureSubpacketGeneratorExtended();
            // The issuer ID is the master key of the ring, because the certification revocation is
            // signed by that key.
            unHashedSG.SetIssuerKeyID(false, pubRing.GetPublicKey().KeyId);

            PgpSignatureGenerator sGen = new PgpSignatureGenerator(pubRing.GetPublicKey().Algorithm, HashAlgorithmTag.Sha1);
            PgpPrivateKey privateKey = BaseLib.ExtractPrivateKey(secRing.GetSecretKey(), privateKeyPassword);

            // CertificationRevocation revokes the binding of userId to the key. The key itself
            // stays valid.
            sGen.InitSign((Int32)PgpSignature.CertificationRevocation, privateKey);

            sGen.SetHashedSubpackets(subpacketSigGen.Generate());
            sGen.SetUnhashedSubpackets(unHashedSG.Generate());

            // The signature covers both userId and the master key. A userId that differs even
            // slightly from the stored one produces a revocation for a different binding.
            PgpSignature certification = sGen.GenerateCertification(userId, pubRing.GetPublicKey());

            // add the revocation to the public key
            PgpPublicKey certifiedPublicKey = PgpPublicKey.AddCertification(pubRing.GetPublicKey(), userId, certification);

            // remove the previous version of the public key from the public key ring
            pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, certifiedPublicKey);

            // replace it with the revoked version of the public key
            pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, certifiedPublicKey);

            return pubRing;
        }

        /// <summary>
        /// Revokes the key with the help of a designated revoker key
        /// </summary>
        /// <param name="pubRing">Public key ring containing the key</param>
        /// <param name="revKey">Secret key ring containing the secret key used to revoke the desired key</param>
        /// <param name="revokerPassword">The password to the private part of the key that we are going to use to revoke the other key</param>
        /// <param name="reason">The reason id for the revocation</param>
        /// <param name="description">The description for the revocation, could be empty or null</param>
        /// <returns>The updated public key ring</returns>
        private PgpPublicKeyRing RevokeWithDisignatedRevokerHelper(PgpPublicKeyRing pubRing, PgpSecretKeyRing revKey, String revokerPassword, Byte reason, String description)
        {
            // first let's see if there is a revocation signature specifying that this
            // revoker can revoke the key
            Boolean found = false;
            // Only direct-key signatures are searched, because InternalAssignDesignatedRevoker
            // records the revoker in a direct-key signature.
            IEnumerator sigs = pubRing.GetPublicKey().GetSignaturesOfType(PgpSignature.DirectKey).GetEnumerator();
            while (sigs.MoveNext())
            {
                PgpSignature sig = (PgpSignature)sigs.Current;
                PgpSignatureSubpacketVector hashed = sig.GetHashedSubPackets();
                SignatureSubpacket revKeyPacket = hashed.GetSubpacket(SignatureSubpacketTag.RevocationKey);

                // see if we found a revocation key packet
                if (revKeyPacket != null)
                {
                    // see if the fingerprints of the revolker's key and the one specified
                    // in the revocation key packet are the same
                    RevocationKey revokerFingerprintPacket = new RevocationKey(revKeyPacket.IsCritical(), revKeyPacket.GetData());

                    // This is the fingerprint stored in the revocation key subpacket. It is
                    // compared with the revoker's own fingerprint.
                    Byte[] keyFingerprint = revokerFingerprintPacket.GetFingerprint();
                    Byte[] revokerFingerprint = revKey.GetPublicKey().GetFingerprint();

                    // Fingerprints of different lengths never match. The byte loop runs only when
                    // the lengths agree.
                    if (keyFingerprint.Length == revokerFingerprint.Length)
                    {
                        Boolean match = true;
                        for (int i = 0; i < keyFingerprint.Length; i++)
                        {
                            if (keyFingerprint[i] != revokerFingerprint[i])
                            {
                                match = false;
                                break;
                            }
                        }
                        // found is overwritten for each signature that has a revocation key
                        // subpacket. The break below keeps the first match.
                        found = match;
                    }
                }

                // check if the issuer key id matches the key id of the public key we are going to revoke
                PgpSignatureSubpacketVector unhashed = sig.GetUnhashedSubPackets();
                SignatureSubpacket issuerKeyIdPacket = unhashed.GetSubpacket(SignatureSubpacketTag.IssuerKeyId);

                // let's see if the issuer key id matches the key id of the
                // public key ring
                if (issuerKeyIdPacket != null)
                {
                    IssuerKeyId issuerKeyID = new IssuerKeyId(issuerKeyIdPacket.IsCritical(), issuerKeyIdPacket.GetData());
                    if (issuerKeyID.KeyId == pubRing.GetPublicKey().KeyId)
                    {
                        // keep the old value of found
                        found |= found;
                    }
                }

                // if we found that this key has a designated revoker with the same key ID
                // we can committ the revocation process and we leave from this loop
                if (found)
                {
                    break;
                }
            }

            if (!found)
            {
                // The message names the revoker's fingerprint as hex, so the caller can see which
                // key was not designated.
                throw new PgpException("Target key has no designated revoker signature with fingerprint: " + BaseLib.UTF8GetString(Hex.Encode(revKey.GetPublicKey().GetFingerprint())));
            }
            else
            {
                // Create a custom subpacket vector with itssuer information
                PgpSignatureSubpacketGeneratorExtended subpacketSigGen = new PgpSignatureSubpacketGeneratorExtended();
                subpacketSigGen.SetSignatureCreationTime(false, DateTime.UtcNow);

                // Add Reason for revocation packet
                subpacketSigGen.SetRevocationReason(false, reason, description);

                PgpSignatureSubpacketGeneratorExtended unHashedSG = new PgpSignatureSubpacketGeneratorExtended();
                // The issuer is the revoker, not the key being revoked. Readers of the signature
                // therefore look for the revoker's key.
                unHashedSG.SetIssuerKeyID(false, revKey.GetPublicKey().KeyId);

                PgpSignatureGenerator sGen = new PgpSignatureGenerator(revKey.GetPublicKey().Algorithm, HashAlgorithmTag.Sha1);
                // A KeyRevocation signature is made with the revoker's private key, over the
                // target's master key.
                sGen.InitSign((Int32)PgpSignature.KeyRevocation, BaseLib.ExtractPrivateKey(revKey.GetSecretKey(), revokerPassword));

                sGen.SetHashedSubpackets(subpacketSigGen.Generate());
                sGen.SetUnhashedSubpackets(unHashedSG.Generate());

                // The revocation is bound to the target's master key, so the whole key is revoked
                // and not a subkey.
                PgpSignature directSignature = sGen.GenerateCertification(pubRing.GetPublicKey());

                // add the created signature to the public key
                PgpPublicKey certifiedPublicKey = PgpPublicKey.AddCertification(pubRing.GetPublicKey(), directSignature);

                // remove the previous version of the public key from the public key ring
                pubRing = PgpPublicKeyRing.RemovePublicKey(pubRing, pubRing.GetPublicKey());

                // replace it with the revoked version of the public key
                pubRing = PgpPublicKeyRing.InsertPublicKey(pubRing, certifiedPublicKey);

                return pubRing;
            }
        }
        #endregion Private revocation methods

        #region Composite Methods

        /// <summary>
        /// Revokes the key that is specified with an already issued certificate
        /// The certificate must be in the form of ASCII string
        /// </summary>
        /// <param name="publicKeyFileName">File containing the public key which we want to revoke</param>
        /// <param name="certificateText">The revocation certificate text</param>
        public void RevokeKeyWithRevocationCertificateText(String publicKeyFileName, String certificateText)
        {
            PgpPublicKeyRing pubRing = LoadPublicKeyRingFromFile(publicKeyFileName);
            // The format is read before ExportPublicKeyRing overwrites the file, so the rewritten
            // file keeps it.
            Boolean isPubKeyAsciiArmored = IsAsciiArmored(publicKeyFileName);

            // certificateText must be ASCII armored or ASCII-safe, because it is turned back into
            // bytes with ASCII encoding.
            using (Stream revCertStream = new MemoryStream(BaseLib.AsciiGetBytes(certificateText)))
            {
                pubRing = RevokeKeyWithRevocationCertificateHelper(pubRing, revCertStream);
            }

            // write the revoked key ring into the original pub key file
            KeyStore.ExportPublicKeyRing(pubRing, publicKeyFileName, isPubKeyAsciiArmored);
        }

        /// <summary>
        /// Revokes the key that is specified with an already issued certificate
        /// If the key is not found by search in the certificate, the exception WrongPublicKeyException
        /// will be thrown.
        /// </summary>
        /// <param name="keyStore">The key store containing the key</param>
        /// <param name="certificateText">The revocation certificate text</param>
        public void RevokeKeyWithRevocationCertificateText(KeyStore keyStore, String certificateText)
        {
            PgpPublicKeyRing pubRing = null;

            // The key to revoke is chosen from the store by the certificate's issuer ID, not by
            // the caller.
            using (Stream revCertStream = new MemoryStream(BaseLib.AsciiGetBytes(certificateText)))
            {
                pubRing = RevokeKeyWithRevocationCertificateHelper(keyStore, revCertStream);
            }

            if (pubRing != null)
            {
                keyStore.ReplacePublicKeyRing(pubRing);
            }
        }

        /// <summary>
        /// Revokes the key that is specified with an already issued certificate
        /// The certificate must be located in a file
        /// </summary>
        /// <param name="publicKeyFileName">File containing the public key which we want to revoke</param>
        /// <param name="certificateFileName">File containing the revocation certificate</param>
        public void RevokeKeyWithRevocationCertificateFile(String publicKeyFileName, String certificateFileName)
        {
            PgpPublicKeyRing pubRing = LoadPublicKeyRingFromFile(publicKeyFileName);
            // The format is read before the file is overwritten.
            Boolean isPubKeyAsciiArmored = IsAsciiArmored(publicKeyFileName);

            using (Stream revCertStream = File.OpenRead(certificateFileName))
            {
                pubRing = RevokeKeyWithRevocationCertificateHelper(pubRing, revCertStream);
            }

            // write the revoked key ring into the original pub key file
            KeyStore.ExportPublicKeyRing(pubRing, publicKeyFileName, isPubKeyAsciiArmored);
        }

        /// <summary>
        /// Revokes the key that is specified with an already issued certificate
        /// If the key is not found by search in the certificate, the exception WrongPublicKeyException
        /// will be thrown.
        /// </summary>
        /// <param name="keyStore">The key store containing the key</param>
        /// <param name="certificateFileName">File containing the revocation certificate</param>
        public void RevokeKeyWithRevocationCertificateFile(KeyStore keyStore, String certificateFileName)
        {
            PgpPublicKeyRing pubRing = null;

            using (Stream revCertStream = File.OpenRead(certificateFileName))
            {
                // The helper throws WrongPublicKeyException when no key in the store matches.
                pubRing = RevokeKeyWithRevocationCertificateHelper(keyStore, revCertStream);
            }

            if (pubRing != null)
            {
                keyStore.ReplacePublicKeyRing(pubRing);
            }
        }

        #endregion


        #region Key Revocation Methods

        /// <summary>
        /// Revokes a key specified by its key id from the specified keyring file
        /// </summary>
        /// <param name="keyStore">The formatted keyring containing the key which we want to revoke</param>
        /// <param name="keyId">The keyId that identifies the key which we want to revoke</param>
        /// <param name="privateKeyPassword">The password to the private part of the key which we want to revoke</param>
        /// <param name="reason">The reason id for the revocation</param>
        /// <param name="description">The description for the revocation. Could be empty or null</param>
        public void RevokeKey(KeyStore keyStore, Int64 keyId, String privateKeyPassword, Byte reason, String description)
        {
            PgpPublicKeyRing pubRing = keyStore.FindPublicKeyRing(keyId);
            PgpSecretKeyRing secRing = keyStore.FindSecretKeyRing(keyId);

            // GetPublicKey(keyId) may return a subkey. In that case RevokeKeyHelper issues a
            // subkey revocation.
            pubRing = RevokeKeyHelper(pubRing, pubRing.GetPublicKey(keyId), secRing, privateKeyPassword, reason, description);

            keyStore.ReplacePublicKeyRing(pubRing);
        }

        /// <summary>
        /// Revokes a key specified by its user id from the specified keyring file
        /// </summary>
        /// <param name="keyStore">The formatted keyring containing the key which we want to revoke</param>
        /// <param name="userId">The userId identifies the key which we want to revoke</param>
        /// <param name="privateKeyPassword">The password to the private part of the key which we want to revoke</param>
        /// <param name="reason">The reason id for the revocation</param>
        /// <param name="description">The description for the revocation. Could be empty or null</param>
        public void RevokeKey(KeyStore keyStore, String userId, String privateKeyPassword, Byte reason, String description)
        {
            PgpPublicKeyRing pubRing = keyStore.FindPublicKeyRing(userId);
            PgpSecretKeyRing secRing = keyStore.FindSecretKeyRing(userId);

            // A userId lookup always revokes the master key of the ring.
            pubRing = RevokeKeyHelper(pubRing, pubRing.GetPublicKey(), secRing, privateKeyPassword, reason, description);

            keyStore.ReplacePublicKeyRing(pubRing);
        }

        /// <summary>
        /// Revokes a key and replaces the revoked key in the specified file
        /// </summary>
        /// <param name="publicKeyFileName">File containing the public key which we want to revoke</param>
        /// <param name="privateKeyFileName">File containing the private key which we want to revoke</param>
        /// <param name="privateKeyPassword">The password to the private part of the key which we want to revoke</param>
        /// <param name="reason">The reason id for the revocation</param>
        /// <param name="description">The description for the revocation. Could be empty or null</param>
        public void RevokeKey(String publicKeyFileName, String privateKeyFileName, String privateKeyPassword, Byte reason, String description)
        {
            PgpPublicKeyRing pubRing = this.LoadPublicKeyRingFromFile(publicKeyFileName);
            PgpSecretKeyRing secRing = this.LoadSecretKeyRingFromFile(privateKeyFileName);

            // The format is read before ExportPublicKeyRing overwrites the same file.
            Boolean isPubKeyAsciiArmored = IsAsciiArmored(publicKeyFileName);

            pubRing = RevokeKeyHelper(pubRing, pubRing.GetPublicKey(), secRing, privateKeyPassword, reason, description);

            // write the revoked key ring into the original pub key file
            KeyStore.ExportPublicKeyRing(pubRing, publicKeyFileName, isPubKeyAsciiArmored);
        }

        /// <summary>
        /// Revokes a specified userID of the key that is located in the specified file
        /// </summary>
        /// <param name="publicKeyFileName">File containing the public key which we want to revoke</param>
        /// <param name="privateKeyFileName">File containing the private key which we want to revoke</param>
        /// <param name="privateKeyPassword">The password to the private part of the key which we want to revoke</param>
        /// <param name="userId">The userId identifies the key which we want to revoke</param>
        /// <param name="reason">The reason id for the revocation</param>
        /// <param name="description">The description for the revocation. Could be empty or null</param>
        public void RevokeUserIdSignature(String publicKeyFileName,
                                        String privateKeyFileName,
                                        String privateKeyPassword,
                                        String userId,
                                        Byte reason,
                                        String description)
        {
            PgpPublicKeyRing pubRing = this.LoadPublicKeyRingFromFile(publicKeyFileName);
            PgpSecretKeyRing secRing = this.LoadSecretKeyRingFromFile(privateKeyFileName);

            // The format is read before the file is overwritten.
            Boolean isPubKeyAsciiArmored = IsAsciiArmored(publicKeyFileName);

            // userId must match the stored user ID exactly, because the revocation is bound to
            // this string.
            pubRing = RevokeUserIdHelper(pubRing, secRing, privateKeyPassword, userId, reason, description);

            // write the revoked key ring into the original pub key file
            KeyStore.ExportPublicKeyRing(pubRing, publicKeyFileName, isPubKeyAsciiArmored);
        }

        /// <summary>
        /// Revokes a specified userID of the key that is located in the key store
        /// </summary>
        /// <param name="keyStore">The formatted keyring containing the key which we want to revoke</param>
        /// <param name="keyId">The keyId that identifies the key which we want to revoke</param>
        /// <param name="userId">The userId identifies the key which we want to revoke</param>
        /// <param name="privateKeyPassword">The password to the private part of the key which we want to revoke</param>
        /// <param name="reason">The reason id for the revocation</param>
        /// <param name="description">The description for the revocation. Could be empty or null</param>
        public void RevokeUserIdSignature(KeyStore keyStore, Int64 keyId,
                                        String userId,
                                        String privateKeyPassword,
                                        Byte reason,
                                        String description)
        {
            PgpPublicKeyRing pubRing = keyStore.FindPublicKeyRing(keyId);
            PgpSecretKeyRing secRing = keyStore.FindSecretKeyRing(keyId);

            // keyId only selects the rings. userId is the binding that gets revoked.
            pubRing = RevokeUserIdHelper(pubRing, secRing, privateKeyPassword, userId, reason, description);

            keyStore.ReplacePublicKeyRing(pubRing);
        }

        /// <summary>
        /// Revokes a specified userID of the key that is located in the key store
        /// </summary>
        /// <param name="keyStore">The formatted keyring containing the key which we want to revoke</param>
        /// <param name="userId">The userId identifies the key which we want to revoke</param>
        /// <param name="privateKeyPassword">The password to the private part of the key which we want to revoke</param>
        /// <param name="reason">The reason id for the revocation</param>
        /// <param name="description">The description for the revocation. Could be empty or null</param>
        public void RevokeUserIdSignature(KeyStore keyStore, String userId,
                                String privateKeyPassword,
                                Byte reason,
                                String description)
        {
            PgpPublicKeyRing pubRing = keyStore.FindPublicKeyRing(userId);
            PgpSecretKeyRing secRing = keyStore.FindSecretKeyRing(userId);

            // The same userId both finds the rings and names the binding to revoke, so it must
            // match the stored user ID exactly.
            pubRing = RevokeUserIdHelper(pubRing, secRing, privateKeyPassword, userId, reason, description);

            keyStore.ReplacePublicKeyRing(pubRing);
        }

        /// <summary>
        /// Revokes a key with the help of a designated revoker. That key must have a 
        /// designated revoker assigned to it through the AssignDesignatedRevoker method
        /// </summary>
        /// <param name="publicKeyFileName">File containing the public key which we want to revoke</param>
        /// <param name="revokerPrivateKeyFileName">File containing the private key with which we want to revoke the key</param>
        /// <param name="revokerPassword">The password to the revoker's private key</param>
        /// <param name="reason">The reason id for the revocation</param>
        /// <param name="description">The description for the revocation. Could be empty or null</param>
        public void RevokeKeyWithDesignatedRevoker(String publicKeyFileName, 
                                                String revokerPrivateKeyFileName, 
                                                String revokerPassword, 
                                                Byte reason, 
                                                String description)
        {
            PgpPublicKeyRing pubRing = LoadPublicKeyRingFromFile(publicKeyFileName);
            // The format is read before the public key file is overwritten.
            Boolean isPubKeyAsciiArmored = IsAsciiArmored(publicKeyFileName);

            PgpSecretKeyRing revKey = LoadSecretKeyRingFromFile(revokerPrivateKeyFileName);
            // This throws PgpException if the key does not name this revoker's fingerprint. In
            // that case the file is left unchanged.
            pubRing = RevokeWithDisignatedRevokerHelper(pubRing, revKey, revokerPassword, reason, description);

            // write the revoked key ring into the original pub key file
            KeyStore.ExportPublicKeyRing(pubRing, publicKeyFileName, isPubKeyAsciiArmored);
        }

        /// <summary>
        /// Revokes a key with the help of a designated revoker. That key must have a 
        /// designated revoker assigned to it through the AssignDesignatedRevoker method
        /// </summary>
        /// <param name="keyStore">The formatted keyring containing the key which we want to revoke</param>
        /// <param name="keyId">key id which identifies the key which we want to revoke</param>
        /// <param name="revokerKeyId">key id which identifies the key with which we want to revoke the key</param>
        /// <param name="revokerPassword">The password to the revoker's private key</param>
        /// <param name="reason">The reason id for the revocation</param>
        /// <param name="description">The description for the revocation. Could be empty or null</param>
        public void RevokeKeyWithDesignatedRevoker(KeyStore keyStore, Int64 keyId, 
            Int64 revokerKeyId, String revokerPassword, Byte reason, String description)
        {
            PgpPublicKeyRing pubRing = keyStore.FindPublicKeyRing(keyId);

            // Only the revoker's secret ring is needed. The target's secret key is never used.
            PgpSecretKeyRing revKey = keyStore.FindSecretKeyRing(revokerKeyId);
            pubRing = RevokeWithDisignatedRevokerHelper(pubRing, revKey, revokerPassword, reason, description);

            keyStore.ReplacePublicKeyRing(pubRing);
        }

        /// <summary>
        /// Revokes a key with the help of a designated revoker. That key must have a 
        /// designated revoker assigned to it through the AssignDesignatedRevoker method
        /// </summary>
        /// <param name="keyStore">The formatted keyring containing the key which we want to revoke</param>
        /// <param name="userId">user ID which identifies the key which we want to revoke</param>
        /// <param name="revokerUserId">user ID which identifies the key with which we want to revoke the key</param>
        /// <param name="revokerPassword">The password to the revoker's private key</param>
        /// <param name="reason">The reason id for the revocation</param>
        /// <param name="description">The description for the revocation. Could be empty or null</param>
        public void RevokeKeyWithDesignatedRevoker(KeyStore keyStore, String userId, 
            String revokerUserId, String revokerPassword, Byte reason, String description)
        {
            PgpPublicKeyRing pubRing = keyStore.FindPublicKeyRing(userId);

            // The revoker is looked up separately from the target, by its own userId.
            PgpSecretKeyRing revKey = keyStore.FindSecretKeyRing(revokerUserId);
            pubRing = RevokeWithDisignatedRevokerHelper(pubRing, revKey, revokerPassword, reason, description);

            keyStore.ReplacePublicKeyRing(pubRing);
        }

        #endregion Key Revocation Methods
    }
}

/*
 * Decrypts OpenPGP encrypted-data lists, either with a password or with a private key taken from a
 * supplied key stream or from a KeyStore, and passes the first packet of the clear stream to the
 * compressed, signed or literal parsers. The integrity check runs only after those parsers have
 * read the content, and it can still reject a message whose output was already written. Key
 * lookups pick encryption keys or rings, verification public keys matched by key ID and key-flag
 * usage, and signing secret keys from parsed bundles. Helpers write literal data packets, copy
 * MemoryStream contents into streams, and wrap KeyStore exports as MemoryStreams. Cipher selection
 * reads a recipient's preferred-algorithm subpackets and falls back to fixed choices.
 */
using System;
using System.Collections;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;

using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
	public partial class PGPLib
	{
        /// <summary>
        /// Password-based counterpart of ParseEncryptedDataTo: opens the first password-encrypted
        /// packet with passwd and writes the decrypted files under outputFolderName, returning
        /// their names. A wrong password surfaces as WrongPasswordException. If the list holds only
        /// public-key packets, it raises FileIsEncryptedException.
        /// </summary>
        private string[] ParsePBEEncryptedDataTo(PgpEncryptedDataList enc, bool signatureVerify,
            string passwd, KeyStore keyStore, Stream publicKeyStream, string outputFolderName)
        {
            // unc receives the decrypted stream. pbe stays null on the Pgp2xPbeEncryptedData path,
            // so the integrity check at the end is skipped there.
            Stream unc = null;
            PgpPbeEncryptedData pbe = null;
            // When the list object is itself a Pgp2xPbeEncryptedData, its stream is opened
            // directly and no packet loop runs.
            if (enc is Pgp2xPbeEncryptedData)
            {
                try
                {
                    unc = ((Pgp2xPbeEncryptedData)(object)enc).GetDataStream(passwd.ToCharArray());
                }
                catch (PgpDataValidationException e)
                {
                    throw new WrongPasswordException("Password is incorrect.", e.GetBaseException());
                }
            }
            else
            {
                // Only the first PgpPbeEncryptedData is tried. A validation failure on it throws
                // at once, and later password packets are not attempted.
                foreach (object obj in enc.GetEncryptedDataObjects())
                {
                    if (obj is PgpPbeEncryptedData)
                    {
                        pbe = (PgpPbeEncryptedData)obj;
                        try
                        {
                            unc = pbe.GetDataStream(passwd.ToCharArray());
                            break;
                        }
                        catch (PgpDataValidationException e)
                        {
                            throw new WrongPasswordException("Password is incorrect.", e.GetBaseException());
                        }
                    }
                }
            }
            // unc is still null only when no password packet was found, meaning the data can only
            // be opened with a key.
            if (unc == null)
            {
                throw new FileIsEncryptedException("The file is encrypted with an OpenPGP key. Use DecryptTo instead.");
            }
            else
            {
                string[] decryptedFiles = new string[0];
                // The decrypted stream is parsed as a new packet sequence. Its first object
                // decides which parser consumes the rest of pgpFact.
                PgpObjectFactory pgpFact = new PgpObjectFactory(unc);
                object message = pgpFact.NextPgpObject();

                if (message is PgpCompressedData)
                {
                    decryptedFiles = ParseCompressedDataTo((PgpCompressedData)message, signatureVerify, keyStore, publicKeyStream, outputFolderName);
                }
                else if (message is PgpOnePassSignatureList)
                {
                    // Passing null for both the key store and the public key stream gives the
                    // signed-data parser nothing to verify against, so the content is extracted
                    // without checking the signature.
                    if (signatureVerify)
                    {
                        decryptedFiles = ParseSignedDataTo((PgpOnePassSignatureList)message, pgpFact, keyStore, publicKeyStream, outputFolderName);
                    }
                    else
                    {
                        decryptedFiles = ParseSignedDataTo((PgpOnePassSignatureList)message, pgpFact, null, null, outputFolderName);
                    }
                }
                else if (message is PgpSignatureList)
                {
                    // A bare PgpSignatureList as the first packet means the signature comes before
                    // the data, the older layout handled by the Version3 parser.
                    if (signatureVerify)
                    {
                        decryptedFiles = ParseSignedDataVersion3To((PgpSignatureList)message, pgpFact, keyStore, publicKeyStream, outputFolderName);
                    }
                    else
                    {
                        decryptedFiles = ParseSignedDataVersion3To((PgpSignatureList)message, pgpFact, null, null, outputFolderName);
                    }
                }
                else if (message is PgpLiteralData)
                {
                    // For an unsigned literal packet, no signature list is passed to the literal
                    // parser.
                    decryptedFiles = ParseLiteralDataTo((PgpLiteralData)message, null, outputFolderName);
                }
                else
                {
                    throw new NonPGPDataException("Unknown message format: " + message);
                }

                // Verify relies on the content having been read, so this check must stay after the
                // parser calls. If it is moved earlier, the tag is checked before the data is
                // consumed.
                if ((pbe != null) && (pbe.IsIntegrityProtected()))
                {
                    try
                    {
                        // A failed tag becomes IntegrityCheckException and propagates. Any other
                        // PGPException raised while verifying is ignored, and the already written
                        // file names are returned.
                        if (!pbe.Verify()) throw new IntegrityCheckException("The encrypted data is corrupted!");
                    }
                    catch (IntegrityCheckException) { throw; }
                    catch (PGPException) { }
                }
                return decryptedFiles;
            }
        }
		
		/// <summary>
		/// Decrypts a public-key encrypted message into outputFileStream and returns the file name
		/// stored in the literal packet. hasSignature reports whether a signed layer was seen. Keys
		/// come from privateKeyStream when it is given, otherwise from the KeyStore's secret
		/// collection. passwd is used both to read the bundle and to unlock the private key.
		/// </summary>
		private string ParseEncryptedData(PgpEncryptedDataList enc,	bool signatureVerify, out bool hasSignature, KeyStore keyStore, Stream privateKeyStream,string passwd,
            Stream publicKeyStream, Stream outputFileStream)
		{
            // Set before any throw so the out parameter is assigned on every path. The compressed
            // branch sets it again through ParseCompressedData.
            hasSignature = false;

            PgpSecretKeyRingBundle pgpSec = null;
            
            if (privateKeyStream != null)
            {
                pgpSec = BaseLib.CreatePgpSecretKeyRingBundle(privateKeyStream, passwd);
            }
            else
            {
                pgpSec = keyStore.secCollection;
            }

            // Holds the last wrong-password failure so the search can go on to other recipients
            // and report it only if no key ends up working.
            WrongPasswordException specialException = null;
            PgpPrivateKey pgpPrivKey = null;
            PgpPublicKeyEncryptedData pubKeyData = null;
            // Every slot starts as "Password encrypted" and only public-key packets overwrite
            // theirs, so error messages list all recipients in packet order. Example: a list of
            // [password packet, key packet] yields "Password encrypted,<hex id>".
            string[] keyIds = new string[enc.Count];
            Fill(keyIds, "Password encrypted");

            // pubKeyData is left pointing at the last public-key packet examined. When a key is
            // found, that is the matching packet, because the loop breaks there.
            for (int i = 0; i < enc.Count; ++i)
            {
                object obj = enc[i];
                if (obj is PgpPublicKeyEncryptedData)
                {
                    pubKeyData = (PgpPublicKeyEncryptedData)obj;
                    string kidString = KeyPairInformation.KeyIdToHex(pubKeyData.KeyId);
                    // A key ID of zero is logged as a wildcard recipient rather than as a hex
                    // number.
                    Debug("Encrypted with key {0}", "0".Equals(kidString) ? "wildcard" : kidString);

                    keyIds[i] = KeyPairInformation.KeyIdToHex(pubKeyData.KeyId);
                    try
                    {
                        // A WrongPasswordException here means a matching secret key exists but
                        // passwd does not unlock it. The loop keeps looking for another recipient
                        // key.
                        pgpPrivKey = BaseLib.GetPrivateKey(pgpSec, pubKeyData.KeyId, passwd.ToCharArray());
                    }
                    catch (WrongPasswordException e)
                    {
                        pgpPrivKey = null;
                        specialException = e;
                    }
                    if (pgpPrivKey != null) break;
                }
            }

            // A wrong password on a matching key takes precedence over the generic "no matching
            // key" error below.
            if (pgpPrivKey == null && specialException != null)
            {
                throw specialException;
            }

            // No public-key packet was present at all, so only password decryption can open the
            // data.
            if (pubKeyData == null)
            {
                Debug("This file is encrypted with a password.");
                throw new FileIsPBEEncryptedException("This file is encrypted with a password. Use DecryptFilePBE instead.");
            }

            // When a private key stream was supplied, the message names only the first secret key
            // of its first ring. With the KeyStore, it says that no key matched.
            if (pgpPrivKey == null)
            {
                if (privateKeyStream != null)
                {
                    string key_id = "";
                    foreach (PgpSecretKeyRing key in pgpSec.GetKeyRings())
                    {
                        key_id = KeyPairInformation.KeyIdToHex(key.GetSecretKey().KeyId);
                        break;
                    }

                    throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : " + string.Join(",",keyIds) + " failed, using incorrect private KEY-ID :" + key_id);
                }
                else
                {
                    throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : "+ string.Join(",", keyIds) + " failed, no matching key was found in the KeyStore.");
                }
            }

            // GetDataStream decrypts the session key with the private key. The clear stream is
            // then parsed as a packet sequence exactly as in the password path.
            Stream clear = pubKeyData.GetDataStream(pgpPrivKey);
            PgpObjectFactory pgpFact = new PgpObjectFactory(clear);
            object message = pgpFact.NextPgpObject();

            string outputMessageFileName = string.Empty;
            if (message is PgpCompressedData)
            {
                outputMessageFileName = ParseCompressedData((PgpCompressedData)message, signatureVerify, out hasSignature, keyStore, publicKeyStream, outputFileStream);
            }
            else if (message is PgpOnePassSignatureList)
            {
                Debug("Found signature.");
                // hasSignature is set whether or not verification is requested, so callers learn
                // that the data was signed even when nothing was checked.
                hasSignature = true;
                if (signatureVerify)
                {
                    outputMessageFileName = ParseSignedData((PgpOnePassSignatureList)message, pgpFact, keyStore, publicKeyStream, outputFileStream);
                }
                else
                {
                    outputMessageFileName = ParseSignedData((PgpOnePassSignatureList)message, pgpFact, null, null, outputFileStream);
                }
            }
            else if (message is PgpSignatureList)
            {
                Debug("Found signature version 3.");
                hasSignature = true;
                if (signatureVerify)
                {
                    outputMessageFileName = ParseSignedDataVersion3((PgpSignatureList)message, pgpFact, keyStore, publicKeyStream, outputFileStream);
                }
                else
                {
                    outputMessageFileName = ParseSignedDataVersion3((PgpSignatureList)message, pgpFact, null, null, outputFileStream);
                }
            }
            else if (message is PgpLiteralData)
            {
                // A plain literal packet has no signature, so hasSignature stays false.
                outputMessageFileName = ParseLiteralData((PgpLiteralData)message, outputFileStream);
            }
            else
            {
                throw new NonPGPDataException("Unknown message format: " + message);
            }

            // Runs after the content has been fully parsed. A false Verify throws
            // IntegrityCheckException, while other PGPExceptions from Verify are ignored.
            if ((pubKeyData != null)&&(pubKeyData.IsIntegrityProtected()))
            {
                try
                {
                    if (!pubKeyData.Verify()) throw new IntegrityCheckException("The encrypted data is corrupted!");
                }
                catch (IntegrityCheckException) { throw; }
                catch (PGPException) { }
            }
            // outputMessageFileName is the file name reported by the chosen parser; it starts
            // empty.
            return outputMessageFileName;
        }

        /// <summary>
        /// Folder-output variant of ParseEncryptedData: writes each decrypted file under
        /// outputFolderName and returns their names. It does not report whether a signature was
        /// present.
        /// </summary>
        private string[] ParseEncryptedDataTo(PgpEncryptedDataList enc, bool signatureVerify,
            KeyStore keyStore, Stream privateKeyStream, string passwd, Stream publicKeyStream, string outputFolderName)
        {
            PgpSecretKeyRingBundle pgpSec = null;

            if (privateKeyStream != null)
            {
                pgpSec = BaseLib.CreatePgpSecretKeyRingBundle(privateKeyStream, passwd);
            }
            else
            {
                pgpSec = keyStore.secCollection;
            }

            PgpPrivateKey pgpPrivKey = null;
            PgpPublicKeyEncryptedData pubKeyData = null;
            string[] keyIds = new string[enc.Count];
            Fill(keyIds, "Password encrypted");

            // Unlike ParseEncryptedData, nothing is caught around GetPrivateKey. Any exception it
            // raises ends the search at that packet, and keyIds is only filled for packets
            // examined before it.
            for (int i = 0; i < enc.Count; ++i)
            {
                object obj = enc[i];
                if (obj is PgpPublicKeyEncryptedData)
                {
                    pubKeyData = (PgpPublicKeyEncryptedData)obj;
                    pgpPrivKey = BaseLib.GetPrivateKey(pgpSec, pubKeyData.KeyId, passwd.ToCharArray());
                    keyIds[i] = KeyPairInformation.KeyIdToHex(pubKeyData.KeyId);
                    if (pgpPrivKey != null) break;
                }
            }

            // This also covers lists with no public-key packet: the message then lists only
            // "Password encrypted" entries, and no FileIsPBEEncryptedException is raised.
            if (pgpPrivKey == null)
            {
                if (privateKeyStream != null)
                {
                    string key_id = "";
                    foreach (PgpSecretKeyRing key in pgpSec.GetKeyRings())
                    {
                        key_id = KeyPairInformation.KeyIdToHex(key.GetSecretKey().KeyId);
                        break;
                    }

                    throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : " + string.Join(",", keyIds) + " failed, using incorrect private KEY-ID :" + key_id);
                }
                else
                {
                    throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : " + string.Join(",", keyIds) + " failed, no matching key was found in the KeyStore.");
                }
            }

            // Reached only with a matching private key, so pubKeyData is the packet that key
            // opens.
            Stream clear = pubKeyData.GetDataStream(pgpPrivKey);
            PgpObjectFactory pgpFact = new PgpObjectFactory(clear);
            object message = pgpFact.NextPgpObject();

            // Starts empty; each branch below either replaces it with the parser's result or
            // throws NonPGPDataException.
            string[] decryptedFiles = new string[0];
            if (message is PgpCompressedData)
            {
                decryptedFiles = ParseCompressedDataTo((PgpCompressedData)message, signatureVerify, keyStore, publicKeyStream, outputFolderName);
            }
            else if (message is PgpOnePassSignatureList)
            {
                if (signatureVerify)
                {
                    decryptedFiles = ParseSignedDataTo((PgpOnePassSignatureList)message, pgpFact, keyStore, publicKeyStream, outputFolderName);
                }
                else
                {
                    decryptedFiles = ParseSignedDataTo((PgpOnePassSignatureList)message, pgpFact, null, null, outputFolderName);
                }
            }
            else if (message is PgpSignatureList)
            {
                if (signatureVerify)
                {
                    decryptedFiles = ParseSignedDataVersion3To((PgpSignatureList)message, pgpFact, keyStore, publicKeyStream, outputFolderName);
                }
                else
                {
                    decryptedFiles = ParseSignedDataVersion3To((PgpSignatureList)message, pgpFact, null, null, outputFolderName);
                }
            }
            else if (message is PgpLiteralData)
            {
                decryptedFiles = ParseLiteralDataTo((PgpLiteralData)message, null, outputFolderName);
            }
            else
            {
                throw new NonPGPDataException("Unknown message format: " + message);
            }

            // Placed after parsing for the same reason as in the password path: the content must
            // be consumed before the tag can be verified.
            if ((pubKeyData != null) && (pubKeyData.IsIntegrityProtected()))
            {
                try
                {
                    if (!pubKeyData.Verify()) throw new IntegrityCheckException("The encrypted data is corrupted!");
                }
                catch (IntegrityCheckException) { throw; }
                catch (PGPException) { }
            }
            return decryptedFiles;
        }		

        /// <summary>
        /// Read the Public Key from a KeyRing from an input stream if a key is for encryption
        /// </summary>
        /// <param name="inStream">Key Ring Stream</param>
        /// <returns>One Public key</returns>
        internal PgpPublicKeyRing ReadPublicKeyRingForEncryption(Stream inStream)
        {
            // The whole stream is parsed into a bundle first; the scan below works on that bundle.
            PgpPublicKeyRingBundle pgpPub = BaseLib.CreatePgpPublicKeyRingBundle(inStream);

            PgpPublicKeyRing keyRing = null;
            //for each keyring
            foreach (PgpPublicKeyRing kRing in pgpPub.GetKeyRings())
            {
                // The break leaves only the inner loop. The outer loop carries on, so the last
                // ring in the bundle that holds any encryption key is the one returned.
                foreach (PgpPublicKey k in kRing.GetPublicKeys())
                {
                    if (k.IsEncryptionKey)
                    {
                        keyRing = kRing;
                        break;
                    }
                }
            }

            // Reached when no ring holds a key with IsEncryptionKey set. Expiry and revocation are
            // not checked for ring lookups.
            if (keyRing == null) throw new WrongPublicKeyException("Can't find encryption key ring.");

            return keyRing;
        }
        
        /// <summary>
        /// Returns a Public Encryption key found in the Stream. A key is for encryption 
        /// if algorithm is RSA_ENCRYPT, RSA_GENERAL, ELGAMAL_ENCRYPT, ELGAMAL_GENERAL. Checks key expiration and revocation status 
        /// </summary>
        /// <param name="inStream">a Key ring</param>
        /// <returns>RSA_ENCRYPT, RSA_GENERAL, ELGAMAL_ENCRYPT, ELGAMAL_GENERAL public key</returns>
        internal PgpPublicKey ReadPublicKeyForEncryption(Stream inStream)
        {
            // Reads every ring from inStream, then returns the first encryption-capable key of the
            // last ring that has one, because the break only exits the inner loop.
            PgpPublicKeyRingBundle pgpPub = BaseLib.CreatePgpPublicKeyRingBundle(inStream);

            PgpPublicKey encKey = null;
            //for each keyring
            foreach (PgpPublicKeyRing kRing in pgpPub.GetKeyRings())
            {
                foreach (PgpPublicKey k in kRing.GetPublicKeys())
                {
                    if (k.IsEncryptionKey)
                    {
                        encKey = k;
                        break;
                    }
                }
            }

            if (encKey == null) throw new WrongPublicKeyException("Can't find encryption key in key ring.");

            // Expiry is checked before revocation, so an expired key reports that error even if it
            // is also revoked.
            CheckKeyIsExpired(encKey);
            CheckKeyIsRevoked(encKey);

            return encKey;
        }

        /// <summary>
        /// Same selection as the stream overload, limited to one ring: the first key with
        /// IsEncryptionKey wins, and it must pass the expiry and revocation checks.
        /// </summary>
        internal PgpPublicKey ReadPublicKeyForEncryption(PgpPublicKeyRing kRing)
        {
            PgpPublicKey encKey = null;

            //iterate each key in the keyring
            foreach (PgpPublicKey k in kRing.GetPublicKeys())
            {
                if (k.IsEncryptionKey)
                {
                    encKey = k;
                    break;
                }
            }

            if (encKey == null) throw new WrongPublicKeyException("Can't find encryption key in key ring.");

            CheckKeyIsExpired(encKey);
            CheckKeyIsRevoked(encKey);

            return encKey;
        }

        /// <summary>
        /// Returns the verification public key with keyId from a public key system.
        /// </summary>
        /// <param name="keyStore">The key system.</param>
        /// <param name="keyId">The LongKeyID of the message's signature.</param>
        /// <returns>The verification public key.</returns>
        internal static PgpPublicKey ReadPublicVerificationKey(KeyStore keyStore, long keyId)
        {
            // Searches the KeyStore's public collection with the same rules as the bundle
            // overload. It returns null when no verification key has that ID.
            return ReadPublicVerificationKey(keyStore.pubCollection, keyId);
        }

        /// <summary>
        /// Returns the verification public key with keyId from a key stream
        /// </summary>
        /// <param name="inStream">The key stream</param>
        /// <param name="keyId">The keyid to use</param>
        /// <returns>The verification public key</returns>
        internal static PgpPublicKey ReadPublicVerificationKey(Stream inStream, long keyId)
        {
            // Resolves a verification key from a raw key stream. For an X509-backed bundle, the
            // first ring's master key is returned without comparing keyId; otherwise a key
            // matching keyId and usable for signing is returned, or null if none matches.
            PgpPublicKeyRingBundle pgpPub = null;
            try
            {
                pgpPub = BaseLib.CreatePgpPublicKeyRingBundle(inStream);

                // check if source is X509 certificat
                if (pgpPub is PgpPublicKeyRingBundleX509)
                {
                    // An X509 bundle with no rings skips this return and falls through to the
                    // empty-bundle check.
                    IEnumerator rEnum = pgpPub.GetKeyRings().GetEnumerator();
                    // for a key ring with x509 certificate we know it has only one public key
                    if (rEnum.MoveNext())
                    {
                        PgpPublicKeyRing kRing = (PgpPublicKeyRing)rEnum.Current;
                        return kRing.GetPublicKey();
                    }
                }

                // if bundle is empty exception is thrown
                if (pgpPub.Count == 0)
                {
                    // An empty bundle is reported as a missing key instead of returning null.
                    throw new WrongPublicKeyException("Cannot find a public key in the supplied source");
                }

                return ReadPublicVerificationKey(pgpPub, keyId);
            } 
            catch (IOException e)
            {
                // An IOException whose message contains "unknown object in stream" (any case)
                // means the source is not key material and is mapped to WrongPublicKeyException.
                // All other IOExceptions are rethrown.
                if (e.Message.IndexOf("unknown object in stream", StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    throw new WrongPublicKeyException("Cannot find a public key in the supplied source");
                }
                else
                {
                    throw e;
                }
            }
        }

        /// <summary>
        /// Returns the verification public key with keyId from a public key system.
        /// </summary>
        /// <param name="pgpPub">The key system.</param>
        /// <param name="keyId">The LongKeyID of the message's signature.</param>
        /// <returns>The verification public key.</returns>
        private static PgpPublicKey ReadPublicVerificationKey(PgpPublicKeyRingBundle pgpPub, long keyId)
        {
            // key doubles as the stop condition for both loops, so the first match in ring order
            // and then key order wins. Null is returned when nothing matches.
            PgpPublicKey key = null;

            //iterating through the public key rings
            IEnumerator kRingEnum = pgpPub.GetKeyRings().GetEnumerator();
            while (key == null && kRingEnum.MoveNext())
            {
                PgpPublicKeyRing kRing = (PgpPublicKeyRing)kRingEnum.Current;
                IEnumerator kEnum = kRing.GetPublicKeys().GetEnumerator();

                while (key == null && kEnum.MoveNext())
                {
                    PgpPublicKey k = (PgpPublicKey)kEnum.Current;
                    // Both usage and ID must match. A key with the right ID that fails
                    // IsForVerification is skipped, and the search continues.
                    if (IsForVerification(k) && keyId == k.KeyId)
                    {
                        key = k;
                    }
                }
            }
            return key;
        }

        internal static bool IsForVerification(PgpPublicKey key)
        {
            // These algorithms can only encrypt or agree keys, so a key using one is rejected
            // before its flags are looked at.
            if (key.Algorithm == PublicKeyAlgorithmTag.ElGamalEncrypt
                || key.Algorithm == PublicKeyAlgorithmTag.ElGamalGeneral
                || key.Algorithm == PublicKeyAlgorithmTag.DiffieHellman
                || key.Algorithm == PublicKeyAlgorithmTag.RsaEncrypt)
            {
                return false;
            }

            // Any other algorithm counts as a verification key unless one of its signatures
            // carries key flags without CanSign.
            return HasKeyFlags(key, PgpKeyFlags.CanSign);
        }

        private static bool HasKeyFlags(PgpPublicKey encKey, int keyUsage)
        {
            // A master key is judged by its self-certification signatures, of the types listed in
            // MASTER_KEY_CERTIFICATION_TYPES. A subkey is judged by its subkey binding signatures.
            if (encKey.IsMasterKey)
            {
                for (int i = 0; i != MASTER_KEY_CERTIFICATION_TYPES.Length; i++)
                {
                    IEnumerator sigs = encKey.GetSignaturesOfType(MASTER_KEY_CERTIFICATION_TYPES[i]).GetEnumerator();

                    while (sigs.MoveNext())
                    {
                        PgpSignature sig = (PgpSignature)sigs.Current;

                        if (!IsMatchingUsage(sig, keyUsage))
                        {
                            return false;
                        }
                    }
                }
            }
            else
            {
                // Every binding signature must allow the usage; a single one that restricts it
                // makes the result false.
                IEnumerator sigs = encKey.GetSignaturesOfType(PgpSignature.SubkeyBinding).GetEnumerator();

                while (sigs.MoveNext())
                {
                    PgpSignature sig = (PgpSignature)sigs.Current;

                    if (!IsMatchingUsage(sig, keyUsage))
                    {
                        return false;
                    }
                }
            }

            // True when all relevant signatures allow the usage, and also when the key has no such
            // signatures at all.
            return true;
        }

        private static bool IsMatchingUsage(PgpSignature sig, int keyUsage)
        {
            // Only the hashed area is consulted for key flags. Flags in the unhashed area play no
            // part in the decision.
            if (sig.GetHashedSubPackets() != null || sig.GetUnhashedSubPackets() != null)
            {
                PgpSignatureSubpacketVector hashed = sig.GetHashedSubPackets();

                // Fails only when a KeyFlags subpacket exists and shares no bit with keyUsage.
                // Example: flags for encrypting communications and storage tested against CanSign
                // give zero, so the result is false. A signature without KeyFlags passes.
                if (hashed.HasSubpacket(SignatureSubpacketTag.KeyFlags) && (hashed.GetKeyFlags() & keyUsage) == 0)
                {
                    return false;
                }
            }

            return true;
        }

        internal static PgpSecretKey ReadSigningSecretKey(Stream inStream, string password)
        {
            // passwd is passed through to bundle creation. The selected key is returned still
            // locked, as a PgpSecretKey.
            PgpSecretKeyRingBundle pgpSec = BaseLib.CreatePgpSecretKeyRingBundle(inStream, password);

            PgpSecretKey key = null;

            //iterating thought the key rings
            IEnumerator rEnum = pgpSec.GetKeyRings().GetEnumerator();
            // Stops at the first secret key with IsSigningKey in ring order, then key order, which
            // may be a master key or a subkey.
            while (key == null && rEnum.MoveNext())
            {
                PgpSecretKeyRing kRing = (PgpSecretKeyRing)rEnum.Current;
                IEnumerator kEnum = kRing.GetSecretKeys().GetEnumerator();

                while (key == null && kEnum.MoveNext())
                {
                    PgpSecretKey k = (PgpSecretKey)kEnum.Current;
                    if (k.IsSigningKey) //is the key suitable for signing
                    {
                        key = k;
                    }
                }
            }

            // Reached only when no key in any ring is signing-capable.
            if (key == null) throw new WrongPrivateKeyException("Can't find signing key in key ring.");

            return key;
        }

        private void WriteFileToLiteralData(Stream outputstream, char fileMode, Stream fileinputstream, string fileName, long fileLength, DateTime lastModified)
        {
            // The known fileLength lets the generator write a single literal packet of definite
            // length with the given name, mode and date.
            PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator(); 
            // Disposing pOut finishes the literal packet. Neither outputstream nor fileinputstream
            // is disposed here.
            using (Stream pOut = lData.Open(outputstream, fileMode, fileName, fileLength, lastModified))
            {
                BaseLib.PipeAll(fileinputstream, pOut);
            }
        }

        /**
        * Write the encrypted message to the file in PGP format. 
        * This method will consume the fileinputstream and will not close it. 
        * This method will not close the outputstream.
        * @remarks based on http://www.bouncycastle.org/viewcvs.cgi/bc-csharp/crypto/test/src/openpgp/examples/KeyBasedFileProcessor.cs?diff_format=h&content-type=text/vnd.viewcvs-markup&rev=1.11
        */
        private void WriteFileToLiteralDataUnlimited(Stream outputstream, char fileMode, Stream fileinputstream, string fileName, DateTime lastModified)
        {
            // Note: Since this method does not know the size of the InputStream, the optimized constructor of PgpLiteralDataGenerator.Open() can not be used.
            PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();
            // The buffer overload of Open is used because the length is unknown. The generator
            // then writes partial-length packets, and the 1 MiB array is its working buffer.
            using (Stream pOut = lData.Open(outputstream, fileMode, fileName, lastModified, new byte[1048576]))
            {
                // epochDate is only the copy buffer: input is moved in chunks of up to 1 MiB until
                // Read returns 0.
                byte[] epochDate = new byte[1048576];
                int len;
                while ((len = fileinputstream.Read(epochDate, 0, epochDate.Length)) > 0)
                {
                    pOut.Write(epochDate, 0, len);
                }
                // The generator is closed explicitly before pOut is disposed at the end of the
                // using block.
                if (lData != null)
                {
                    lData.Close();
                }
            }
        }
		


		private Stream createPublicRingStream(KeyStore keyStore, string userId)
		{
			// Wraps the exported key bytes in a MemoryStream so KeyStore contents can be fed to
			// the stream-based key readers in this class.
			return new MemoryStream(keyStore.GetPublicKeysWithUserId(userId));
		}

		private Stream createPublicRingStream(KeyStore keyStore, long keyId)
		{
			return new MemoryStream(keyStore.GetPublicKeyWithKeyId(keyId));
		}

		internal Stream createPrivateRingStream(KeyStore keyStore, string userId)
		{
			return new MemoryStream(keyStore.GetSecretKeysWithUserId(userId));
		}
		/// <summary>
		/// Exports the secret key with this ID and wraps the bytes in a new MemoryStream for
		/// stream-based readers.
		/// </summary>
		internal Stream createPrivateRingStream(KeyStore keyStore, long keyId)
		{
			return new MemoryStream(keyStore.GetSecretKeyWithKeyId(keyId));
		}

		private void MemoryStreamToFile(Stream file, MemoryStream memory)
		{
            // The using block takes ownership of file, so the caller's stream is closed when this
            // method returns.
            using (Stream fileStream = file)
            {
                // GetBuffer returns the underlying array, which can be longer than the data. Only
                // memory.Length bytes are written, and memory must expose its buffer or GetBuffer
                // throws.
                byte[] _array = memory.GetBuffer();
                long _length = memory.Length;
                int offset = 0;
                byte[] tmpHelperBuffer = new byte[65536];

                // The data is copied out in 64 KiB chunks through tmpHelperBuffer. Example: a
                // length of 150000 writes 65536, 65536 and then 18928 bytes.
                while (_length > 0)
                {
                    int amount;
                    if (_length > 65536) amount = 65536;
                    else amount = (int)_length;
                    Array.Copy(_array, offset, tmpHelperBuffer, 0, amount);
                    fileStream.Write(tmpHelperBuffer, 0, amount);
                    _length -= amount;
                    offset += amount;
                }
                fileStream.Flush();
                // Flush and Close run before the using block disposes the same stream again.
                fileStream.Close();
            }
		}

        private static void WriteFileToLiteralData(Stream outputStream, char fileType, FileInfo file)
        {
            // The literal packet takes its name, length and timestamp from the FileInfo:
            // file.Name, file.Length and LastWriteTime.
            Stream input = file.OpenRead();
            Stream _out = new PgpLiteralDataGenerator().Open(outputStream, fileType, file.Name, file.Length, file.LastWriteTime);
            BaseLib.PipeAll(input, _out);
            input.Close();
            // Closing _out completes the literal packet. outputStream itself stays open for the
            // enclosing layers.
            _out.Close();
        }

        /// <summary>
		/// if the key is version 3 and has no preference, returns Idea
		/// if preferred cypher is provided in the key, use if available or revert to Cypher assigned in the PGPLib isntance
		/// </summary>
		/// <param name="encKeyRing"></param>
		/// <returns></returns>
		internal SymmetricKeyAlgorithmTag PreferredCypher(PgpPublicKeyRing encKeyRing)
		{
			// The Cypher setting is converted through its string form into the library's algorithm
			// tag. It serves as the stop value during the scan and as the final fallback.
			SymmetricKeyAlgorithmTag preferredCypher = ParseSymmetricAlgorithm(Cypher.ToString());
			SymmetricKeyAlgorithmTag selectedCypher= Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Null;
			// Scans every key in the ring and every signature on each key. The order of keys and
			// signatures decides which preference list is read first.
			foreach ( PgpPublicKey pKey in encKeyRing.GetPublicKeys() )
			{
				foreach ( PgpSignature pSign in pKey.GetSignatures() )
				{
					if (pSign.GetHashedSubPackets() != null)
					{
						if ( pSign.GetHashedSubPackets().GetPreferredSymmetricAlgorithms() != null )
						{
							int[] symCyphers = pSign.GetHashedSubPackets().GetPreferredSymmetricAlgorithms();
							foreach ( int sAlg in  symCyphers )
							{
								if ( Enum.IsDefined(typeof(Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag),sAlg) )
								{
									// selectedCypher is assigned only while still Null, so the
									// first defined algorithm met anywhere in the ring is kept.
									// Example: a first preference list of [Aes256, Aes128] with
									// Cypher set to Aes128 still yields Aes256.
									if (selectedCypher== Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Null )
										selectedCypher= (Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag)sAlg;
								}
								// The break exits only the current preference list; outer loops
								// keep going, though selectedCypher can no longer change.
								if ( preferredCypher.Equals(selectedCypher) )
								{
									break;
								}
							}
						}
					}
				}
			}
			// With no usable preference in any signature, a version 3 master key gets Idea; any
			// other key gets the configured Cypher.
			if (selectedCypher== Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Null )
			{
				if (encKeyRing.GetPublicKey().Version == 3)
				{
					selectedCypher= Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Idea;
				}
				else
				{
					selectedCypher = preferredCypher;
				}
            }
			return selectedCypher;
		}

        /// <summary>
        /// if the key is version 3 and has no preference, returns Idea
        /// if an elliptic curve key has no preference, returns Aes256 see http://tools.ietf.org/html/draft-koch-eccrypto-02
        /// if preferred cypher is provided in the key, use if available or revert to Cypher assigned in the PGPLib isntance
        /// </summary>
        /// <param name="encKey"></param>
        /// <returns></returns>
        internal SymmetricKeyAlgorithmTag PreferredCypher(PgpPublicKey encKey)
        {
            // Same conversion of the configured Cypher as in the ring overload, used to end the
            // scan early and as the last fallback.
            SymmetricKeyAlgorithmTag preferredCypher = ParseSymmetricAlgorithm(Cypher.ToString());
            SymmetricKeyAlgorithmTag selectedCypher = Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Null;
            
            foreach (PgpSignature pSign in encKey.GetSignatures())
            {
                // The scan ends at the first signature whose preference list yielded a defined
                // algorithm; later signatures are not read.
                if (selectedCypher != Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Null)
                {
                    break;
                }
                if (pSign.GetHashedSubPackets() != null)
                {
                    if (pSign.GetHashedSubPackets().GetPreferredSymmetricAlgorithms() != null)
                    {
                        int[] symCyphers = pSign.GetHashedSubPackets().GetPreferredSymmetricAlgorithms();
                        foreach (int sAlg in symCyphers)
                        {
                            //valid SymmetricKeyAlgorithmTag should be defined
                            if (Enum.IsDefined(typeof(Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag), sAlg))
                            {
                                // Unlike the ring overload, each defined entry overwrites the
                                // choice. The result is Cypher if it appears in the list,
                                // otherwise the last defined entry. Example: [Aes256, Aes192,
                                // Aes128] gives Aes128 when Cypher is Aes128, and also Aes128 when
                                // Cypher is absent from the list.
                                selectedCypher = (Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag)sAlg;
                            }
                            // Stops as soon as the configured cipher is reached, so it wins
                            // whenever the key lists it.
                            if (preferredCypher.Equals(selectedCypher))
                            {
                                break;
                            }
                        }
                    }
                }
            }
            // Fallbacks apply only when no signature listed a defined algorithm.
            if (selectedCypher == Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Null)
            {
                if (encKey.Version == 3)
                {
                    selectedCypher = Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Idea;
                }
                else if (encKey.Algorithm == PublicKeyAlgorithmTag.EC) //Elliptic curve
                {                    
                    // An elliptic-curve key without preferences gets Aes256 rather than the
                    // configured Cypher. Version 3 is checked first and takes Idea.
                    selectedCypher = Org.BouncyCastle.Bcpg.SymmetricKeyAlgorithmTag.Aes256;
                }
                else
                {
                    selectedCypher = preferredCypher;
                }

            }
            return selectedCypher;
        }
    }
}

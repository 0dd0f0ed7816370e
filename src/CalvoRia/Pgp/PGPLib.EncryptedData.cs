/*
 * Decrypts an OpenPGP encrypted-data list, either with a password or with a private key taken from
 * a stream or a KeyStore. It then reads the first packet of the clear stream and hands it to the
 * compressed, one-pass-signed, version 3 signed or literal handler, passing along the output
 * stream or folder. The integrity (MDC) check runs only after that handler returns, so it sees the
 * whole decrypted content. The single-name methods fill an output stream, while the "To" methods
 * take a folder and return an array of names. Key helpers at the end pick an encryption-capable
 * public key, or find a verification key by exact key id, filtering by algorithm and KeyFlags
 * subpackets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Bcpg.OpenPgp;
using CalvoRia.Pgp.Exceptions;
using System.Diagnostics;


namespace CalvoRia.Pgp
{
    public partial class PGPLib
    {
        /// <summary>
        /// Looks up a verification key for a version 3 signature list, parses the literal data that
        /// follows, and checks the signature only when a key source was supplied. InitVerify must
        /// come before the parse, because the signature is handed to ParseLiteralDataVersion3To and
        /// Verify is called only after that call returns.
        /// </summary>
        private string[] ParseSignedDataVersion3To(PgpSignatureList signatureList, PgpObjectFactory factory, KeyStore keyStore, System.IO.Stream publicKeyStream, string outputFolderName)
        {
            PgpSignature sig = null;
            PgpPublicKey pubKey = null;
            // Callers that do not want verification pass null for both sources, which skips the
            // key lookup and the final checks.
            if (publicKeyStream != null || keyStore != null)
            {
                for (int i = 0; i < signatureList.Count; ++i)
                {
                    sig = signatureList[i];
                    // Only binary, canonical-text and default-certification signatures are matched
                    // against keys; any other type is skipped.
                    if ((sig.SignatureType == (int)Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature.BinaryDocument) ||
                        (sig.SignatureType == (int)Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature.CanonicalTextDocument) ||
                        (sig.SignatureType == (int)Org.BouncyCastle.Bcpg.OpenPgp.PgpSignature.DefaultCertification))
                    {
                        // When both sources are given, the stream wins and the KeyStore is not
                        // consulted.
                        if (publicKeyStream != null)
                        {
                            pubKey = PGPLib.ReadPublicVerificationKey(publicKeyStream, sig.KeyId);
                        }
                       else
                        {
                            pubKey = PGPLib.ReadPublicVerificationKey(keyStore, sig.KeyId);
                        }

                       // Stops at the first signature whose key id resolves, so sig and pubKey
                       // then refer to the same signature.
                       if (pubKey != null)
                       {
                           break;
                       }
                    }
                }

                // If no key matched, sig holds the last signature inspected (or null for an empty
                // list) and is left uninitialised; the null key is reported after parsing.
                if (pubKey != null)
                {
                    sig.InitVerify(pubKey);
                }
            }

            // The packet after the signature list must be the literal data.
            object message = factory.NextPgpObject();

            string[] ret = new string[0];

            if (message is PgpLiteralData)
            {
                // the signature is detached from the content - for clear signed messages

                if (pubKey != null)
                {
                    // The initialised signature goes with the content only when a key was found.
                    ret = ParseLiteralDataVersion3To((PgpLiteralData)message, sig, outputFolderName);
                }
                else
                {
                    // Passing null means the content is written without touching any signature.
                    ret = ParseLiteralDataVersion3To((PgpLiteralData)message, null, outputFolderName);
                }
            }
            else
            {
                // Anything else ends the parse, including a null object at the end of the stream,
                // whose text in the message is empty.
                throw new NonPGPDataException("Unknown message format: " + message);
            }

            // we only check if the signature is correct when the public key was supplied
            if (publicKeyStream != null || keyStore != null)
            {
                // For example, with a KeyStore given but no signature key id present in it, the
                // content has already been handled and this then throws SignatureException.
                if (pubKey == null)
                {
                    Debug("The signature of the message does not correspond to the provided public key.");
                    throw new Org.BouncyCastle.Security.SignatureException("The signature of the message does not correspond to the provided public key.");
                }

                if (!sig.Verify())
                {
                    Debug("The signature of the message did not passed verification.");
                    throw new Org.BouncyCastle.Security.SignatureException("The signature of the message did not passed verification.");
                }
            }

            return ret;
        }

       /// <summary>
       /// Decrypts password-protected data and reports through isSigned whether a signature packet
       /// was met, verifying that signature only when signatureVerify is true. A PGP 2.x wrapper
       /// decrypts directly; otherwise the first PBE entry of the list is used. An unknown or
       /// missing inner packet throws NonPGPDataException.
       /// </summary>
       private string ParsePBEEncryptedData(PgpEncryptedDataList enc,  bool signatureVerify, out bool isSigned, string passwd, KeyStore keyStore, System.IO.Stream publicKeyStream, System.IO.Stream outputFileStream)
		{
			// Starts as false so that a plain literal message reports unsigned; the nested
			// compressed handler may set it instead.
			isSigned = false;
            Stream clear = null;
            PgpPbeEncryptedData pbeData = null;

            // Support for PGP 2.x
            if (enc is BC.Pgp2xPbeEncryptedData)
            {
                try
                {
                    // passwd must be non-null, since ToCharArray is called on it.
                    clear = ((BC.Pgp2xPbeEncryptedData)enc).GetDataStream(passwd.ToCharArray());
                }
                catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpDataValidationException ex)
                {
                    // A validation failure during decryption is reported as a wrong password, with
                    // the innermost cause kept as the inner exception.
                    throw new WrongPasswordException("Decryption password is incorrect.", ex.GetBaseException());
                }
            }
            else
            {
                // Only the first PBE entry is tried: a wrong password on it throws, and success
                // breaks out of the loop.
                foreach (PgpEncryptedData ed in enc.GetEncryptedDataObjects())
                {
                    if (ed is PgpPbeEncryptedData)
                    {
                        pbeData = (PgpPbeEncryptedData)ed;

                        try
                        {
                            clear = pbeData.GetDataStream(passwd.ToCharArray());
                        }
                        catch (PgpDataValidationException ex)
                        {
                            throw new WrongPasswordException("Decryption password is incorrect.", ex.GetBaseException());
                        }

                        break;
                    }
                }
            }

            // clear is still null when the list holds no PBE entry, such as data encrypted only to
            // public keys.
            if (clear == null)
            {
               throw new FileIsEncryptedException("The file is encrypted with an OpenPGP key. Use DecryptFile instead.");
            }

            string embeddedFileName = String.Empty;
			
			// Packets are read from the decrypted stream, so the factory must be built before any
			// content is parsed.
			PgpObjectFactory fact = new PgpObjectFactory(clear);
			
			object message = fact.NextPgpObject();
            if (message is PgpCompressedData)
            {
                embeddedFileName = ParseCompressedData((PgpCompressedData)message, signatureVerify, out isSigned, keyStore, publicKeyStream, outputFileStream);
            }
            else if (message is PgpOnePassSignatureList)
            {
                // The message counts as signed even when verification is turned off.
                isSigned = true;
                if (signatureVerify)
                {
                    embeddedFileName = ParseSignedData((PgpOnePassSignatureList)message, fact, keyStore, publicKeyStream, outputFileStream);
                }
                else
                {
                    // Null key sources make the signed-data handler skip verification.
                    embeddedFileName = ParseSignedData((PgpOnePassSignatureList)message, fact, null, null, outputFileStream);
                }
            }
            else if (message is PgpSignatureList)
            {
                isSigned = true;
                if (signatureVerify)
                {
                    embeddedFileName = ParseSignedDataVersion3((PgpSignatureList)message, fact, keyStore, publicKeyStream, outputFileStream);
                }
                else
                {
                    embeddedFileName = ParseSignedDataVersion3((PgpSignatureList)message, fact, null, null, outputFileStream);
                }
            }
            else if (message is PgpLiteralData)
            {
                embeddedFileName = ParseLiteralData((PgpLiteralData)message, outputFileStream);
            }
            else if (message == null)
			{
				throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
			}
			else
			{
				throw new NonPGPDataException("Unknown message format: " + message);
			}

            // pbeData stays null on the PGP 2.x path, so that path never gets an integrity check.
            if (pbeData != null && pbeData.IsIntegrityProtected())
            {
                try
                {
                    // Verify compares the modification detection code against the data already
                    // read; it runs after the handlers above have consumed the content.
                    if (!pbeData.Verify())
                    {
                        throw new IntegrityCheckException("The encrypted data is corrupted!");
                    }
                }
                catch (IntegrityCheckException)
                {
                    // The explicit rethrow keeps the corruption report away from the PGPException
                    // handler below, which swallows errors.
                    throw;
                }
                catch (PGPException)
                {
                    //catch's it when the file isn't MDC (Modification Detection code)

                    // ignore
                }
            }

            return embeddedFileName;
		}

		/// <summary>
		/// Folder-writing twin of ParsePBEEncryptedData: the same password decryption and dispatch,
		/// but returning the embedded file names and not reporting whether a signature was present.
		/// </summary>
		private string[] ParsePBEEncryptedDataTo(PgpEncryptedDataList enc,  bool signatureVerify, string passwd, KeyStore keyStore, System.IO.Stream publicKeyStream, string outputFolderName)
		{
			System.IO.Stream clear = null;
            PgpPbeEncryptedData pbeData = null;

            // Support for PGP 2.x
            if (enc is BC.Pgp2xPbeEncryptedData)
            {
                try
                {
                    // passwd must be non-null here as well; a validation failure becomes
                    // WrongPasswordException.
                    clear = ((BC.Pgp2xPbeEncryptedData)enc).GetDataStream(passwd.ToCharArray());
                }
                catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpDataValidationException ex)
                {
                    throw new WrongPasswordException("Password is incorrect.", ex.GetBaseException());
                }
            }
            else
            {
                // As in the single-file variant, only the first PBE entry is tried.
                foreach (PgpEncryptedData ed in enc.GetEncryptedDataObjects())
                {
                    if (ed is PgpPbeEncryptedData)
                    {
                        pbeData = (PgpPbeEncryptedData)ed;

                        try
                        {
                            clear = pbeData.GetDataStream(passwd.ToCharArray());
                        }
                        catch (PgpDataValidationException ex)
                        {
                            throw new WrongPasswordException("Password is incorrect.", ex.GetBaseException());
                        }

                        break;
                    }
                }
            }

			// No PBE entry was found, so the data must be decrypted with a private key instead.
			if(clear == null)
			{
				throw new FileIsEncryptedException("The file is encrypted with an OpenPGP key. Use DecryptTo instead.");
			}
			
			string[] embeddedFileNames = new string[0];
			
			PgpObjectFactory fact = new PgpObjectFactory(clear);
			
			// Unlike ParsePBEEncryptedData there is no separate null branch; a null packet reaches
			// the final else and throws NonPGPDataException.
			object message = fact.NextPgpObject();
			
			if(message is PgpCompressedData)
			{
				embeddedFileNames = ParseCompressedDataTo((PgpCompressedData)message, signatureVerify, keyStore, publicKeyStream, outputFolderName);
			}
			else if (message is PgpOnePassSignatureList)
			{
				if(signatureVerify)
                {
					embeddedFileNames = ParseSignedDataTo((PgpOnePassSignatureList)message, fact, keyStore, publicKeyStream, outputFolderName);
                }
				else
				{
					embeddedFileNames = ParseSignedDataTo((PgpOnePassSignatureList)message, fact, null, null, outputFolderName);
				}
			}
			else if (message is PgpSignatureList)
			{
				if(signatureVerify)
                {
                    embeddedFileNames = ParseSignedDataVersion3To((PgpSignatureList)message, fact, keyStore, publicKeyStream, outputFolderName);
                }
				else
				{
                    embeddedFileNames = ParseSignedDataVersion3To((PgpSignatureList)message, fact, null, null, outputFolderName);
				}
			}
			else if (message is PgpLiteralData)
			{
				// Literal data here carries no signature, so null is passed for it.
				embeddedFileNames = ParseLiteralDataTo((PgpLiteralData)message, null, outputFolderName);
			}
			else
			{
				throw new NonPGPDataException("Unknown message format: " + message);
			}
			
			// Same integrity rule as the single-file path: checked after parsing and skipped for
			// PGP 2.x data.
			if( pbeData != null && pbeData.IsIntegrityProtected() )
		
            {
                try
                {
                    if (!pbeData.Verify())
                    {
                        throw new IntegrityCheckException("The encrypted data is corrupted!");
                    }
                }
                catch (IntegrityCheckException)
                {
                    throw;
                }
                catch (PGPException)
                {
                    //catch's it when the file isn't MDC (Modification Detection code)

                    // ignore
                }
            }
			return embeddedFileNames;
		}

        /// <summary>
        /// Decrypts public-key encrypted data with a secret key from privateKeyStream (opened with
        /// passwd) or, when the stream is null, from keyStore, which must then be non-null. It
        /// tries each public-key entry in list order until a private key is obtained, then
        /// dispatches the clear content like the PBE path and sets hasSignature.
        /// </summary>
        private string ParseEncryptedData(PgpEncryptedDataList enc,  bool signatureVerify,  out bool hasSignature, KeyStore keyStore, System.IO.Stream privateKeyStream, string passwd, System.IO.Stream publicKeyStream, System.IO.Stream outputFileStream)

		{
            hasSignature = false;
			// A key bundle built from a stream is unlocked with the same passwd that is later used
			// for each private key.
			PgpSecretKeyRingBundle secCollection = null;
            if (privateKeyStream != null)
            {
                secCollection = BC.BaseLib.CreatePgpSecretKeyRingBundle(privateKeyStream, passwd);
            }
            else
            {
                secCollection = keyStore.secCollection;
            }

            // Remembered so that a wrong password on one entry does not stop the search for
            // another entry the keys can open.
            WrongPasswordException exWrongPassword = null;

            PgpPrivateKey pgpPrivKey = null;
			
			PgpPublicKeyEncryptedData publicKeyData = null;
            // One slot per list entry, kept for the error text. For a list of [PBE entry,
            // public-key entry X], it reads "Password encrypted,X" once X has been inspected.
            string[] recipientKeyIdsHex = new string[enc.Count];
            
            Fill(recipientKeyIdsHex, "Password encrypted");

            for (int i = 0; i < enc.Count; i++)
            {
                object obj = enc[i];
                if (obj is PgpPublicKeyEncryptedData)
                {
                    publicKeyData = (PgpPublicKeyEncryptedData)obj;
                    string keyAsHex = KeyPairInformation.KeyIdToHex(publicKeyData.KeyId);
                    // A key id of zero, which OpenPGP uses for an anonymous recipient, is logged
                    // as "wildcard".
                    Debug("Encrypted with key {0}", "0".Equals(keyAsHex) ? "wildcard" : keyAsHex);
                    recipientKeyIdsHex[i] = KeyPairInformation.KeyIdToHex(publicKeyData.KeyId);

                    try
                    {
                        pgpPrivKey = BC.BaseLib.GetPrivateKey(secCollection, publicKeyData.KeyId, passwd.ToCharArray());
                    }
                    catch (WrongPasswordException wpEx)
                    {
                        pgpPrivKey = null;
                        exWrongPassword = wpEx;
                    }

                    // The first entry whose private key is found ends the search; publicKeyData
                    // then refers to that entry.
                    if (pgpPrivKey != null)
                        break;
                }
            }

            // A wrong password takes priority over the "no matching key" errors below, even if
            // later entries simply had no key.
            if (pgpPrivKey == null && exWrongPassword != null)
            {
                throw exWrongPassword;
            }

            // No public-key entry at all means the list holds only password-encrypted data.
            if(publicKeyData == null)
			{
                Debug("This file is encrypted with a password.");
				throw new FileIsPBEEncryptedException("This file is encrypted with a password. Use DecryptFilePBE instead.");
			}
			
			if(pgpPrivKey == null)
			{
                // With a key stream, the error names the key id of the first secret key ring in
                // the bundle, or an empty string if the bundle has no rings.
                if (privateKeyStream != null)
                {
                    string currentKeyId = "";
                    foreach (PgpSecretKeyRing keyRing in secCollection.GetKeyRings())
                    {
                        currentKeyId = KeyPairInformation.KeyIdToHex(keyRing.GetSecretKey().KeyId);
                        break;
                    }
                    throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : "
                        + string.Join(",", recipientKeyIdsHex) + " failed, using incorrect private KEY-ID :" + currentKeyId + "");
                }
                else
                {
                    throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : "
                        + string.Join(",", recipientKeyIdsHex) + " failed, no matching key was found in the KeyStore.");
                }
			}

            string embeddedFileName = string.Empty;

            // Decryption uses the entry that matched, so the private key and the session-key
            // packet belong together.
            System.IO.Stream clear = publicKeyData.GetDataStream(pgpPrivKey);
			
			PgpObjectFactory fact = new PgpObjectFactory(clear);

			object message = fact.NextPgpObject();

            if (message is PgpCompressedData)
            {
                embeddedFileName = ParseCompressedData((PgpCompressedData)message, signatureVerify, out hasSignature, keyStore, publicKeyStream, outputFileStream);
			}
			else if (message is PgpOnePassSignatureList)
			{
                Debug("Found signature.");

			    // Marked as signed whether or not the signature is verified.
			    hasSignature = true;
                if (signatureVerify)
                {
                    embeddedFileName = ParseSignedData((PgpOnePassSignatureList)message, fact, keyStore, publicKeyStream, outputFileStream);
                }
				else
				{
                    // Null key sources turn verification off for the signed content.
                    embeddedFileName = ParseSignedData((PgpOnePassSignatureList)message, fact, null, null, outputFileStream);
				}
			}
            else if (message is PgpSignatureList)
            {
                Debug("Found signature version 3.");
                hasSignature = true;
                if (signatureVerify)
                {
                    embeddedFileName = ParseSignedDataVersion3((PgpSignatureList)message, fact, keyStore, publicKeyStream, outputFileStream);
                }
                else
                {
                    embeddedFileName = ParseSignedDataVersion3((PgpSignatureList)message, fact, null, null, outputFileStream);
                }
            }
            else if (message is PgpLiteralData)
            {
                embeddedFileName = ParseLiteralData((PgpLiteralData)message, outputFileStream);
            }
            else
            {
                throw new NonPGPDataException("Unknown message format: " + message);
            }
            

            // Runs only after the content has been parsed, so the MDC check covers all decrypted
            // data.
            if (publicKeyData != null && publicKeyData.IsIntegrityProtected())
            {
                // For a unvalid MDC
                try
                {
                    if (!publicKeyData.Verify())
                    {
                        throw new IntegrityCheckException("The encrypted data is corrupted!");
                    }
                }
                catch (IntegrityCheckException)
                {
                    throw;
                }
                catch (PGPException)
                {
                    //catch's it when the file isn't MDC (PGP version 8 or greater AFAIK
                    
                    // ignore
                }
            }
            return embeddedFileName;
        }


		/// <summary>
		/// Folder-writing twin of ParseEncryptedData, returning the embedded file names. A
		/// WrongPasswordException from GetPrivateKey is not caught here, so it stops the search at
		/// the first entry that raises it. With no public-key entry at all, the method ends in
		/// WrongPrivateKeyException rather than FileIsPBEEncryptedException.
		/// </summary>
		private string[] ParseEncryptedDataTo(PgpEncryptedDataList enc,  bool signatureVerify, KeyStore keyStore, System.IO.Stream privateKeyStream, string passwd, System.IO.Stream publicKeyStream, string outputFolderName)
		{
			
			PgpSecretKeyRingBundle secCollection = null;
            if (privateKeyStream != null)
            {
                secCollection = BC.BaseLib.CreatePgpSecretKeyRingBundle(privateKeyStream, passwd);
            }
            else
            {
                // keyStore must be non-null when no private key stream is given.
                secCollection = keyStore.secCollection;
            }
            PgpPrivateKey pgpPrivKey = null;
			
			PgpPublicKeyEncryptedData publicKeyData = null;
            // Every slot starts as "Password encrypted"; entries opened by a key are replaced with
            // their hex id. A password-only list therefore yields a message listing only "Password
            // encrypted".
            string[] recipientKeyIdsHex = new string[enc.Count];
            
            Fill(recipientKeyIdsHex, "Password encrypted");

			for (int i = 0; i < enc.Count; i++)
			{
				object obj = enc[i];
				if(obj is PgpPublicKeyEncryptedData)
				{
					publicKeyData = (PgpPublicKeyEncryptedData)obj;
					pgpPrivKey = BC.BaseLib.GetPrivateKey(secCollection, publicKeyData.KeyId, passwd.ToCharArray());
                    recipientKeyIdsHex[i] = KeyPairInformation.KeyIdToHex(publicKeyData.KeyId);
					if(pgpPrivKey != null)
						break;
				}
			}

                        
			// Reached both when no key matched and when the list had no public-key entries, since
			// pgpPrivKey stays null in either case.
			if(pgpPrivKey == null)
			{
                if (privateKeyStream != null)
                {
                    string currentKeyId = "";
                    foreach (PgpSecretKeyRing keyRing in secCollection.GetKeyRings())
                    {
                        currentKeyId = KeyPairInformation.KeyIdToHex(keyRing.GetSecretKey().KeyId);
                        break;
                    }
                    throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : "
                        + string.Join(",", recipientKeyIdsHex) + " failed, using incorrect private KEY-ID :" + currentKeyId + "");
                }
                else
                {
                    throw new WrongPrivateKeyException("Decryption of data encrypted using KEY-ID(s) : "
                        + string.Join(",", recipientKeyIdsHex) + " failed, no matching key was found in the KeyStore.");
                }
			}


			// publicKeyData is the entry whose private key was found, because the loop broke on
			// it.
			System.IO.Stream clear = publicKeyData.GetDataStream(pgpPrivKey);
			
			string[] embeddedFileNames = new string[0];
			PgpObjectFactory fact = new PgpObjectFactory(clear);

			object message = fact.NextPgpObject();

            if (message is PgpCompressedData)
            {
                embeddedFileNames = ParseCompressedDataTo((PgpCompressedData)message, signatureVerify, keyStore, publicKeyStream, outputFolderName);
			}
			else if (message is PgpOnePassSignatureList)
            {
				if(signatureVerify)
                {
					embeddedFileNames = ParseSignedDataTo((PgpOnePassSignatureList)message, fact, keyStore, publicKeyStream, outputFolderName);
				}
				else
				{
					embeddedFileNames = ParseSignedDataTo((PgpOnePassSignatureList)message, fact, null, null, outputFolderName);
				}
			}
			else if (message is PgpSignatureList)
			{
				if(signatureVerify)
                {
					embeddedFileNames = ParseSignedDataVersion3To((PgpSignatureList)message, fact, keyStore, publicKeyStream, outputFolderName);
				}
				else
				{
					embeddedFileNames = ParseSignedDataVersion3To((PgpSignatureList)message, fact, null, null, outputFolderName);
				}
			}
			else if (message is PgpLiteralData)
			{
				// Literal data here has no signature, so null is passed for it.
				embeddedFileNames = ParseLiteralDataTo((PgpLiteralData)message, null, outputFolderName);
			}
			else
			{
				throw new NonPGPDataException("Unknown message format: " + message);
			}
            
			
			// The integrity check follows content parsing, as in the other decryption paths.
			if( publicKeyData != null && publicKeyData.IsIntegrityProtected() )
		
            {
                try
                {
                    
                    if (!publicKeyData.Verify())
                    {
                        throw new IntegrityCheckException("The encrypted data is corrupted!");
                    }
                }
                catch (IntegrityCheckException)
                {
                    throw;
                }
                catch (PGPException)
                {
                    //catch's it when the file isn't MDC (PGP version 8 or greater AFAIK

                    // ignore
                }
            }
          	return embeddedFileNames;
        }


        /// <summary>
        /// Builds a public key ring bundle from the stream and returns a ring that holds an
        /// encryption-capable key, throwing WrongPublicKeyException when none does. Unlike
        /// ReadPublicKeyForEncryption, it performs no expiry or revocation check.
        /// </summary>
        internal PgpPublicKeyRing ReadPublicKeyRingForEncryption(System.IO.Stream inStream)
        {
            PgpPublicKeyRingBundle pgpPub = BC.BaseLib.CreatePgpPublicKeyRingBundle(inStream);


            //
            // we just loop through the collection till we find a key suitable for encryption, in the real
            // world you would probably want to be a bit smarter about this.
            //
            PgpPublicKeyRing keyRing = null;

            foreach (PgpPublicKeyRing kRing in pgpPub.GetKeyRings())
			{

				foreach (PgpPublicKey k in kRing.GetPublicKeys())
                {
					if (k.IsEncryptionKey)
                    {
						keyRing = kRing;
						break;
					}
				}
			}

            if (keyRing == null)
            {
                throw new WrongPublicKeyException("Can't find encryption key ring.");
            }
          
            return keyRing;
        }

        /// <summary>
        /// Returns an encryption-capable key from the bundle read from the stream, or throws
        /// WrongPublicKeyException when none exists. The chosen key is checked for expiry and
        /// revocation before it is returned.
        /// </summary>
        internal PgpPublicKey ReadPublicKeyForEncryption(System.IO.Stream inStream)
        {

           PgpPublicKeyRingBundle pgpPub = BC.BaseLib.CreatePgpPublicKeyRingBundle(inStream);
        
            //
            // we just loop through the collection till we find a key suitable for encryption, in the real
            // world you would probably want to be a bit smarter about this.
            //
            PgpPublicKey key = null;

            foreach (PgpPublicKeyRing kRing in pgpPub.GetKeyRings())
            {

                foreach (PgpPublicKey k in kRing.GetPublicKeys())
                {
                    if (k.IsEncryptionKey)
                    {
                        key = k;
                        break;
                    }
                }
            }

            if (key == null)
            {
                throw new WrongPublicKeyException("Can't find encryption key in key ring.");
            }

            // These checks apply only to the key selected above; other keys in the bundle are
            // never examined.
            CheckKeyIsExpired(key);
            CheckKeyIsRevoked(key);

            return key;
        }

        /// <summary>
        /// Returns the first encryption-capable key in the ring, in GetPublicKeys order, after the
        /// expiry and revocation checks; throws WrongPublicKeyException when the ring has none.
        /// </summary>
        internal PgpPublicKey ReadPublicKeyForEncryption(PgpPublicKeyRing kRing)
        {
            PgpPublicKey key = null;

            foreach (PgpPublicKey k in kRing.GetPublicKeys())
            {
                if (k.IsEncryptionKey)
                {
                    key = k;
                    break;
                }
             }
            


            if (key == null)
            {
                throw new WrongPublicKeyException("Can't find encryption key in key ring.");
            }

            CheckKeyIsExpired(key);
            CheckKeyIsRevoked(key);

            return key;
        }

        /// <summary>
        /// Searches the KeyStore's public key collection by exact key id; keyStore must be
        /// non-null.
        /// </summary>
        internal static Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey ReadPublicVerificationKey(KeyStore keyStore, long keyId)
        {
           return ReadPublicVerificationKey(keyStore.pubCollection, keyId);
        }

        /// <summary>
        /// Reads a public key bundle from the stream and returns the verification key with the
        /// given id, or null when none matches. An empty bundle, or a stream the parser rejects as
        /// holding an unknown object, becomes WrongPublicKeyException; other IO errors propagate.
        /// </summary>
        internal static Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey ReadPublicVerificationKey(System.IO.Stream inStream, long keyId)
        {
            PgpPublicKeyRingBundle pgpPub = null;
            PgpPublicKey result = null;
            
            try
            {
                pgpPub = BC.BaseLib.CreatePgpPublicKeyRingBundle(inStream);
                
                // special case for X509 certs
                if (pgpPub is BC.PgpPublicKeyRingBundleX509)
                {
                    // For an X509 bundle the key id is ignored and the first ring's primary key is
                    // returned. An empty X509 bundle falls through to the count check below.
                    IEnumerator e = pgpPub.GetKeyRings().GetEnumerator();
                    if (e.MoveNext())
                    {
                        PgpPublicKeyRing keyRing = (PgpPublicKeyRing)e.Current;
                        result = keyRing.GetPublicKey();
                        return result;
                    }
                }

                // Distinguishes "no key at all" (exception) from "keys, but none with this id"
                // (null result).
                if (pgpPub.Count == 0)
                {
                    throw new WrongPublicKeyException("Cannot find a public key in the supplied source");
                }
                
                result = ReadPublicVerificationKey(pgpPub, keyId);
            }
            catch (System.IO.IOException ex)
            {
                if (ex.Message.IndexOf("unknown object in stream", StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    throw new WrongPublicKeyException("Cannot find a public key in the supplied source");
                }
                throw ex;
            }
            return result;
        }


        // Signature verification must not return the first found public key - look for the exact one on keyId.
        private static Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey ReadPublicVerificationKey(PgpPublicKeyRingBundle pgpPub, long keyId)
        {
            PgpPublicKey result = null;

            IEnumerator rIt = pgpPub.GetKeyRings().GetEnumerator();

            // Both loops stop as soon as a key is found, so the first match in ring order wins.
            while (result == null && rIt.MoveNext())
            {
                PgpPublicKeyRing kRing = (PgpPublicKeyRing)rIt.Current;
                IEnumerator kIt = kRing.GetPublicKeys().GetEnumerator();

                while (result == null && kIt.MoveNext())
                {
                    PgpPublicKey k = (PgpPublicKey)kIt.Current;

                    // A key with the right id is still rejected if it cannot verify, for example
                    // an RSA encrypt-only key.
                    if (IsForVerification(k))
                    {
                        if (keyId == k.KeyId)
                        {
                            result = k;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A key can verify only if its algorithm is not encrypt-only and its binding signatures
        /// allow signing data. RSA general and DSA keys pass the algorithm test; ElGamal,
        /// Diffie-Hellman and RSA encrypt-only keys do not.
        /// </summary>
        internal static bool IsForVerification(PgpPublicKey key)
        {
            if (key.Algorithm == PublicKeyAlgorithmTag.ElGamalEncrypt
                || key.Algorithm == PublicKeyAlgorithmTag.ElGamalGeneral
                || key.Algorithm == PublicKeyAlgorithmTag.DiffieHellman
                || key.Algorithm == PublicKeyAlgorithmTag.RsaEncrypt)
            {
                return false;
            }

            return HasKeyFlags(key, KeyFlags.SignData);
        }

        /// <summary>
        /// For a primary key, every signature of each type in MASTER_KEY_CERTIFICATION_TYPES must
        /// permit keyUsage; for a subkey, every subkey binding signature must. A key with no such
        /// signatures is accepted, and a single signature whose flags forbid the usage rejects it.
        /// </summary>
        private static bool HasKeyFlags(
            PgpPublicKey encKey,
            int keyUsage)
        {
            if (encKey.IsMasterKey)
            {

                for (int i = 0; i != MASTER_KEY_CERTIFICATION_TYPES.Length; i++)
                {
                    foreach (PgpSignature sig in encKey.GetSignaturesOfType(
                        MASTER_KEY_CERTIFICATION_TYPES[i]))
                    {
                        if (!IsMatchingUsage(sig, keyUsage))
                        {
                            return false;
                        }
                    }
                }
            }
            else
            {
                    foreach (PgpSignature sig in encKey.GetSignaturesOfType(
                        PgpSignature.SubkeyBinding))
                    {
                        if (!IsMatchingUsage(sig, keyUsage))
                        {
                            return false;
                        }
                    }
                }
            
            return true;
        }


        /// <summary>
        /// Returns false only when the hashed subpackets carry a KeyFlags subpacket lacking every
        /// bit of keyUsage; unhashed subpackets are never read for the flags. For example, with
        /// keyUsage SignData (0x02) and flags 0x0C (the two encrypt bits), 0x0C &amp; 0x02 is 0, so
        /// the usage does not match.
        /// </summary>
        private static bool IsMatchingUsage(PgpSignature sig, int keyUsage)
        {
            if ((sig.GetHashedSubPackets() != null || sig.GetUnhashedSubPackets() != null))
            {
                PgpSignatureSubpacketVector pkts = sig.GetHashedSubPackets();
                if (pkts.HasSubpacket(SignatureSubpacketTag.KeyFlags))
                {
                    if ((pkts.GetKeyFlags() & keyUsage) == 0)
                    {
                        return false;
                    }
                }
            }

            // No KeyFlags subpacket means the signature places no restriction on usage.
            return true;
        }
    }
}

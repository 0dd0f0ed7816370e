using System;
using System.IO;
using System.Collections;

using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Bcpg;

using CalvoRia.BC;
using CalvoRia.Pgp.Logging;
using CalvoRia.Pgp.Extra;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Tar;

namespace CalvoRia.Pgp.Inspect
{
	[Serializable()]
	public sealed class PGPInspectLib
	{
		public PGPInspectLib()
		{
		}

		/**
		 * Check if the encrypted flag is set in the packet.
		 * @param encryptedFile the OpenPGP encrypted file.
		 * @return true value is set if this file is PK encrypted, false if this file is not PK encrypted.
		 */
		public bool IsPublicKeyEncrypted(FileInfo encryptedFile)
		{
			// The stream is opened here and disposed in finally, so the check never leaves the
			// file locked, even when it throws NonPGPDataException.
			Stream inStream = encryptedFile.OpenRead();
			try
			{
				return IsPublicKeyEncrypted(inStream);
			}
			finally
			{
				if (inStream != null)
					inStream.Dispose();
			}
		}

		/**
		 * Check if the encrypted flag is set in the packet.
		 * @param encryptedStream the encrypted stream we are going to check.
		 * @return true value is set if this stream is PK encrypted, false if this stream is not PK encrypted.
		 */
		public bool IsPublicKeyEncrypted(Stream encryptedStream)
		{
			// GetDecoderStream accepts both ASCII-armored and binary input, so each check works on
			// either form.
			Stream decodedStream = PgpUtilities.GetDecoderStream(encryptedStream);
			PgpObjectFactory2 pgpFact = new PgpObjectFactory2(decodedStream);
			Object o = null;
			try
			{
				// o is still null inside the catch, so a read failure on the first object is
				// always reported as NonPGPDataException, never as a plain IOException.
				o = pgpFact.NextPgpObject();
			} catch (IOException ioe)
			{
				if (o == null) 
					throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
				else throw ioe;
			}

			// A marker packet carries no content and may come before the real message, so it is
			// skipped once; only a single leading marker is skipped.
			if (o is PgpMarker) 
				o = pgpFact.NextPgpObject();

			if (o is PgpEncryptedDataList)
			{
				PgpEncryptedDataList enc = (PgpEncryptedDataList)o;
				// The message counts as public-key encrypted if any one recipient packet is
				// public-key based, even when password packets sit in the same list.
				foreach(Object encryptedDataObject in enc.GetEncryptedDataObjects()) 
				{
					if (encryptedDataObject is PgpPublicKeyEncryptedData) 
					{
						return true;
					}
				}
			}
			// Signed-only, compressed or empty-list input all end up here, so false means only
			// that no public-key recipient was found, not that the data is plain.
			return false;
		}


		/**
		 * Check if the encrypted flag is set in the packet for PBE encrypted files.
		 * @param encryptedFile the OpenPGP encrypted file.
		 * @return true value is set if the file is PBE encrypted, false if this file is not PBE encrypted.
		 */
		public bool IsPBEEncrypted(FileInfo encryptedFile)
		{
			Stream inStream = encryptedFile.OpenRead();
			try 
			{
				return IsPBEEncrypted(inStream);
			} finally
			{
				if (inStream != null)
					inStream.Dispose();
			}
		}

		/**
		 * Check if the encrypted flag is set in the packet for PBE based encryption.
		 * @param encryptedStream the encrypted stream we are going to check.
		 * @return true value if the stream is PBE encrypted, false if this stream is not PBE encrypted.
		 */
		public bool IsPBEEncrypted(Stream encryptedStream)
		{
			Stream decodedStream = PgpUtilities.GetDecoderStream(encryptedStream);
			PgpObjectFactory2 pgpFact = new PgpObjectFactory2(decodedStream);

			Object o = null;
			try 
			{
				o = pgpFact.NextPgpObject();
			} catch (IOException ioe)
			{
				if (o == null) 
					throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
				else throw ioe;
			}

			if (o is PgpMarker) 
				o = pgpFact.NextPgpObject();

			if (o is PgpEncryptedDataList)
			{
				PgpEncryptedDataList enc = (PgpEncryptedDataList)o;

				foreach (Object encryptedDataObject in enc.GetEncryptedDataObjects()) 
				{
					if (encryptedDataObject is PgpPbeEncryptedData) 
					{
						return true;
					}
				}
			}
			//pgp 2.x support - pgp2.x has a different message structure, there is no EncryptedDataList
			if (o is Pgp2xPbeEncryptedData) 
			{
				return true;
			}
			return false;
		}

		/**
		 * Checks if the file is signed only.
		 * @param signedFile the file to be checked.
		 * @return true if the file is signed document and false if the file is not pgp message or it is not signed only, but encrypted or signed and encrypted.
		 */
		public bool IsSignedOnly(FileInfo signedFile)
		{
			Stream inStream = signedFile.OpenRead();
			try
			{
				return IsSignedOnly(inStream);
			} finally 
			{
				if (inStream != null)
					inStream.Dispose();
			}
		}

		/**
		 * Checks if the stream is signed only.
		 * @param signedStream the stream to be checked.
		 * @return true if the stream is signed document and false if the stream is not pgp message or it is not signed only, but encrypted or signed and encrypted.
		 */
		public bool IsSignedOnly(Stream signedStream)
		{
			Stream decodedStream = PgpUtilities.GetDecoderStream (signedStream);
    
			// a clear text signed message is signed only - no need to check further
			if (decodedStream is ArmoredInputStream) 
			{
				ArmoredInputStream aInputStream = (ArmoredInputStream) decodedStream;
				if (aInputStream.IsClearText())
					return true;
			}

			PgpObjectFactory2 pgpFact = new PgpObjectFactory2(decodedStream);
			Object o = null;

			try
			{
				o = pgpFact.NextPgpObject();
			} catch (IOException ioe)
			{
				if (o == null) 
					throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
				else throw ioe;
			}

			if (o is PgpMarker) 
				o = pgpFact.NextPgpObject();

			// A one-pass signature list or a plain signature list at the top level means the data
			// is signed and was never encrypted.
			if (o is PgpOnePassSignatureList) 
			{
				return true;
			}

			if (o is PgpSignatureList) 
			{
				return true;
			}

			// Signed data is often wrapped in compression, so one layer is opened and only its
			// first object is checked; deeper nesting is not examined.
			if (o is PgpCompressedData) 
			{
				PgpCompressedData cData = (PgpCompressedData) o;

				Stream compDataIn = null;

				try 
				{
					compDataIn = cData.GetDataStream();
				} catch(PgpException pe)
				{
					// Bouncy Castle's PgpException is converted to this library's exception type
					// so callers see one exception family.
					throw BaseLib.newPGPException(pe);
				}

				PgpObjectFactory factory = new PgpObjectFactory(compDataIn);
				Object message = factory.NextPgpObject();
				if (message is PgpOnePassSignatureList) 
				{
					return true;
				}
				
				if (message is PgpSignatureList) 
				{
					return true;
				}
			}

			return false;
		}


		/**
		 * Returns Id's of the keys maching the encrytion packets in the encrypted file.
		 * @param encryptedFile the OpenPGP encrypted file.
		 * @return an array of key Id's of the encryption packets or empty array if there are no encryption packets.
		 */
		public long[] ListEncryptionKeyIds(FileInfo encryptedFile)
		{
			Stream inStream = encryptedFile.OpenRead();
			try
			{
				return ListEncryptionKeyIds(inStream);
			} finally
			{
				if (inStream != null)
					inStream.Dispose();
			}
		}

		/**
		 * Returns Id's of the keys matching the encrytion packets in the encrypted stream.
		 * @param encryptedStream the OpenPGP encrypted stream.
		 * @return an array of key Id's of the encryption packets or empty array if there are no encrypted packets.
		 */
		public long[] ListEncryptionKeyIds(Stream encryptedStream)
		{
			Stream decodedStream = PgpUtilities.GetDecoderStream(encryptedStream);
			PgpObjectFactory2 pgpFact = new PgpObjectFactory2(decodedStream);
			Object o = null;

			try
			{
				o = pgpFact.NextPgpObject();
			} catch (IOException ioe)
			{
				if (o == null) 
					throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
				else throw ioe;
			}

			if (o is PgpMarker) 
				o = pgpFact.NextPgpObject();

			// Key ids are gathered in a list first because the number of public-key packets is not
			// known until the loop ends.
			IList l = BaseLib.CreateArrayList();
			
			if (o is PgpEncryptedDataList)
			{
				PgpEncryptedDataList enc = (PgpEncryptedDataList)o;
				foreach(Object encryptedDataObject in enc.GetEncryptedDataObjects()) 
				{
					if (encryptedDataObject is PgpPublicKeyEncryptedData) 
					{
						PgpPublicKeyEncryptedData publicKeyEncryptedData = (PgpPublicKeyEncryptedData) encryptedDataObject;
						// The key id is recorded without any attempt to decrypt, so no private key
						// is needed and an id of a key that is not held is still listed.
						l.Add(publicKeyEncryptedData.KeyId);
					}
				}
			}

			long[] longArr = new long[l.Count];
			for(int i=0;i<l.Count;i++) 
			{
				longArr[i] = (long) l[i];
			}

			return longArr;
		}

		/**
		 * Returns Id's of the keys maching the signature packets in the signed only file.
		 * @param signedOnlyFile the OpenPGP signed only file.
		 * @return an array of key Id's of the signature packets or empty array if there are no signature packets.
		 */
		public long[] ListSigningKeyIds(FileInfo signedOnlyFile)
		{
			Stream inStream = signedOnlyFile.OpenRead();
			try
			{
				return ListSigningKeyIds(inStream);
			} finally 
			{
				if (inStream != null)
					inStream.Dispose();
			}
		}


		/**
		 * Returns Id's of the keys maching the signature packets in the signed only stream.
		 * @param signedOnlyStream. the OpenPGP signed only stream.
		 * @return an array of key Id's of the signature packets or empty array if there are no signature packets.
		 */
		public long[] ListSigningKeyIds(Stream signedOnlyStream)
		{
			// Without a private key stream, encrypted input reaches WrongPrivateKeyException; only
			// unencrypted signed data gives ids here.
			return ListSigningKeyIds(signedOnlyStream, null, null);
		}

		/**
		 * Returns Id's of the keys who sign the file.
		 * @param encryptedFile the OpenPGP encrypted file with a signature inside.
		 * @param privateKeyFile the OpenPGP private key.
		 * @param privateKeyPassword the private key password.
		 * @return an array of key Id's of the signature packets or empty array.
		 */
		public long[] ListSigningKeyIds(FileInfo encryptedFile, FileInfo privateKeyFile, String privateKeyPassword)
		{
			Stream inStream = encryptedFile.OpenRead();
			try
			{
				// The key file is opened inside the outer try so the data stream is still disposed
				// if opening the key file fails.
				Stream privateKeyStream = privateKeyFile.OpenRead();
				try 
				{
					return ListSigningKeyIds(inStream, privateKeyStream, privateKeyPassword);
				} finally 
				{
					if (privateKeyStream != null)
						privateKeyStream.Dispose();
				}
			} finally
			{
				if (inStream != null)
					inStream.Dispose();
			}

		}

		/**
		 * Returns Id's of the keys maching the signature packets in the given stream.
		 * @param encryptedStream. the OpenPGP encrypted stream with a signature inside.
		 * @param privateKeyStream. the OpenPGP private key stream.
		 * @param privateKeyPassword. the private key password.
		 * @return an array of key Id's of the signature packets or empty array if there are no signature packets.
		 */
		public long[] ListSigningKeyIds(Stream encryptedStream, Stream privateKeyStream, String privateKeyPassword) 
		{
			Stream decodedStream = PgpUtilities.GetDecoderStream(encryptedStream);
			PgpObjectFactory2 pgpFact = new PgpObjectFactory2(decodedStream);

			Object o = null;

			try
			{
				o = pgpFact.NextPgpObject();
			} catch (IOException ioe)
			{
				if (o == null) 
					throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
				else throw new PGPException(ioe.Message, ioe);
			}

			if (o is PgpMarker) 
				o = pgpFact.NextPgpObject();

			if (o is PgpEncryptedDataList)
			{
				PgpEncryptedDataList enc = (PgpEncryptedDataList)o;
				try 
				{
					// The null check sits inside the try, but WrongPrivateKeyException is not
					// caught by the SignatureException handler, so it reaches the caller.
					if (privateKeyStream == null) 
					{
						throw new WrongPrivateKeyException("The private key stream parameter is null!");
					}
					// If decryption succeeds but no signature is found, this returns an empty
					// array and the checks below are skipped.
					long[] signerKeyIds = ListSigningKeysFromEncryptedData(enc, true, null, privateKeyStream, privateKeyPassword, null);
					return signerKeyIds;
				} catch(SignatureException)
				{
				}
			}

			// A SignatureException from either branch is swallowed and the method falls through to
			// the later checks, ending with an empty array.
			if (o is PgpCompressedData) 
			{
				try 
				{
					long[] signerKeyIds = ListSigningKeysFromCompressedData((PgpCompressedData) o);
					return signerKeyIds;
				} catch (SignatureException) 
				{
				}
			}

			if (o is PgpOnePassSignatureList) 
			{
				return ListSigningKeysFromOnePassSignatureList((PgpOnePassSignatureList) o);
			}

			if (o is PgpSignatureList) 
			{
				return ListSigningKeysFromSignatureList((PgpSignatureList) o);
			}

			// Any other packet type, such as bare literal data, gives an empty array and no
			// exception.
			return new long[0];
		}

		/**
		 * List all of the items inside a OpenPGP file, if the file is TAR than it is going to display all the direcotries and files.
		 * @param fileName. the OpenPGP file.
		 * @param privateKeyFileName. the OpenPGP private key file.
		 * @param privateKeyPassword. the private key password.
		 */
		public ContentItem[] ListOpenPgpFile(String fileName, string privateKeyFileName, string privateKeyPassword)
		{
			// FileShare.ReadWrite lets both files be read while another process still has them
			// open for writing.
			Stream privateKeyStream = new FileStream(privateKeyFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			try 
			{
				Stream openPgpStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				try 
				{
					return ListOpenPgpStream(openPgpStream, privateKeyStream, privateKeyPassword);
				} finally 
				{
					if (openPgpStream != null)
						openPgpStream.Dispose();
				}
			} finally 
			{
				if (privateKeyStream != null)
					privateKeyStream.Dispose();
			}
		}

		/**
		 * List all of the items inside a OpenPGP stream, if the contents are TAR than it is going to display all the direcotries and files.
		 * @param encryptedStream. the OpenPGP file.
		 * @param privateKeyStream. the OpenPGP private key stream.
		 * @param privateKeyPassword. the private key password.
		 */
		public ContentItem[] ListOpenPgpStream(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword)
		{
			Stream decodedStream =  PgpUtilities.GetDecoderStream(encryptedStream);

			// The plain factory is used here, so a 2.x password-encrypted message is not
			// recognized and reaches the unknown-format exception.
			PgpObjectFactory pgpFact = new PgpObjectFactory(decodedStream);
			Object o = null;
			
			try
			{
				o = pgpFact.NextPgpObject();
			} catch (IOException ioe)
			{
				if (o == null) 
					throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
				else throw new PGPException(ioe.Message, ioe);
			}

			if (o is PgpMarker) 
				o = pgpFact.NextPgpObject();

			// hasSignature is filled by the helpers but not returned from this method.
			bool hasSignature = false;

			ContentItem[] listingContents = new ContentItem[0];

			if (o is PgpEncryptedDataList)
			{
				PgpEncryptedDataList enc = (PgpEncryptedDataList) o;
				try 
				{
					// signatureVerify is false and no key store is given, so signatures are
					// detected but never checked.
					listingContents = AnalyzeEncryptedData(enc, false, out hasSignature, null, privateKeyStream, privateKeyPassword, null);

				} catch(SignatureException) 
				{
				}
			}

			else if (o is PgpCompressedData) 
			{
				try 
				{
					listingContents = AnalyzeCompressedData((PgpCompressedData) o, false, out hasSignature, null, null);

				} catch(SignatureException) 
				{
				} 
				
			} 
			else throw new PGPException("Unknown message format: " + o.GetType().FullName);

			return listingContents;
		}

		//
		// Private methods
		//

		/**
		 * Analyze the contents of a given encrypted OpenPGP packet.
		 * @param enc. the encrypted data packet to decrypt.
		 * @param signatureVerify Should we verify the signature.
		 * @param out hasSignature set to true if the data contains a signature.
		 * @param keyStore. the OpenPGP key ring collection.
		 * @param privateKeyStream. the OpenPGP private key.
		 * @param passwd. the private key password.
		 * @param publicKeyStream. the OpenPGP public key.
		 * @return an array of contents - file names and last modifictaion date.
		 */
		private ContentItem[] AnalyzeEncryptedData(PgpEncryptedDataList enc, bool signatureVerify, out bool hasSignature, KeyStore keyStore, Stream privateKeyStream, String passwd, Stream publicKeyStream)
		{
			hasSignature = false;
			
			PgpSecretKeyRingBundle secCollection = null;

			// An explicit private key stream takes precedence; otherwise the key store must be
			// non-null or this throws NullReferenceException.
			if (privateKeyStream != null) 
			{
				secCollection = BaseLib.CreatePgpSecretKeyRingBundle(privateKeyStream, passwd);
			} 
			else 
			{
				secCollection = keyStore.secCollection;
			}

			PgpPrivateKey pgpPrivKey = null;
			PgpPublicKeyEncryptedData publicKeyEncryptedData = null;
			foreach(Object encryptedDataObject in enc.GetEncryptedDataObjects()) 
			{
				if (encryptedDataObject is PgpPublicKeyEncryptedData) 
				{
					publicKeyEncryptedData = (PgpPublicKeyEncryptedData) encryptedDataObject;
					// passwd must be non-null here; the first recipient packet whose key is found
					// and unlocked wins, and later recipients are not tried.
					pgpPrivKey = BaseLib.GetPrivateKey(secCollection, publicKeyEncryptedData.KeyId, passwd.ToCharArray());
					if (pgpPrivKey != null) break;
				}
			}

			if (pgpPrivKey == null) 
			{
				throw new WrongPrivateKeyException("Secret key for message not found.");
			}

			// publicKeyEncryptedData is the packet that matched pgpPrivKey because the loop breaks at the match.
			Stream clear = publicKeyEncryptedData.GetDataStream(pgpPrivKey);
			PgpObjectFactory pgpFactory = new PgpObjectFactory(clear);

			Object message = pgpFactory.NextPgpObject();

			if (message is PgpCompressedData) 
			{
				// hasSignature is passed on so a signature inside the compressed layer is still
				// reported to the caller.
				return AnalyzeCompressedData((PgpCompressedData) message, signatureVerify, out hasSignature, keyStore, publicKeyStream);

			} 
			
			if (message is PgpOnePassSignatureList) 
			{
				hasSignature = true;
				if (signatureVerify) 
				{
					return AnalyzeSignedData((PgpOnePassSignatureList) message, pgpFactory, keyStore, publicKeyStream);
				} 

				// With verification off, the key store and public key are dropped so the signed
				// content is only listed.
				return AnalyzeSignedData((PgpOnePassSignatureList) message, pgpFactory, null, null);
			}
			

			if (message is PgpLiteralData) 
			{
				return AnalyzeLiteralData((PgpLiteralData) message);
			} 
			
			// Encrypted data that holds none of the three expected packet types is treated as
			// malformed.
			throw new PGPException("Unknown message encountered: " + message.GetType());

		}

		/**
		 * Anlyze the contents of a compressed OpenPGP packet.
		 * @param message. the compressed OpenPGP packet.
		 * @param verifySignature. weather to verify the signature in the file.
		 * @param hasSignature. a signature of the file is found.
		 * @return an array of contents - file names and last modifictaion date.
		 */
		private ContentItem[] AnalyzeCompressedData (PgpCompressedData message, bool verifySignature, out bool hasSignature, KeyStore keyStore, Stream publicKeyStream) 
		{
			hasSignature = false;

			// Only the first object after decompression decides the shape; a literal packet
			// preceded by anything else is rejected.
			PgpObjectFactory msgFactory = new PgpObjectFactory(message.GetDataStream());

			Object objMsg = msgFactory.NextPgpObject();

			if (objMsg is PgpLiteralData) 
			{
				return AnalyzeLiteralData((PgpLiteralData) objMsg);
			}
			
			if (objMsg is PgpOnePassSignatureList) 
			{
				hasSignature = true;
				
				if (verifySignature) 
				{
					return AnalyzeSignedData((PgpOnePassSignatureList) objMsg, msgFactory, keyStore, publicKeyStream);
				}
				
				return AnalyzeSignedData((PgpOnePassSignatureList) objMsg, msgFactory, null, null);
			} 
			
			if (objMsg is PgpSignatureList) 
			{
				hasSignature = true;
				if (verifySignature) 
				{
					// A signature list placed before the data, an older layout, is handled by its
					// own reader.
					return AnalyzeSignedDataVersion3((PgpSignatureList) objMsg, msgFactory, keyStore, publicKeyStream);
				}

				return AnalyzeSignedDataVersion3((PgpSignatureList) objMsg, msgFactory, null, null);
			} 
			
			throw new PGPException("Unknown message format: " + objMsg.GetType());
		}


		// Reads the data that follows a one pass signature list.
		private ContentItem[] AnalyzeSignedData(PgpOnePassSignatureList onePassList, 
			PgpObjectFactory factory, KeyStore keyStore, Stream publicKeyStream) 
		{
			// After the signature list the next object must be the literal data; trailing
			// signature packets are never read, so nothing is verified here.
			Object o = factory.NextPgpObject();

			ContentItem[] result = new ContentItem[0];

			if (o is PgpLiteralData) 
			{
				result = AnalyzeLiteralData((PgpLiteralData) o);
			} 
			else 
			{
				throw new PGPException("Unknown message format: " + o.GetType());
			}
	
			return result;
		}


		// Reads the data that follows a signature list.
		private ContentItem[] AnalyzeSignedDataVersion3(PgpSignatureList signatureList, PgpObjectFactory factory, KeyStore keyStore, Stream publicKeyStream) 
		{
			Object o = factory.NextPgpObject();

			ContentItem[] result = new ContentItem[0];

			// the only case supported - is container (TAR) and/or literal data (file)

			if (o is PgpLiteralData) 
			{
				result = AnalyzeLiteralData((PgpLiteralData) o);
			} 
			else 
			{
				throw new PGPException("Unknown message format: " + o.GetType());
			}
	
			return result;
		}

		private ContentItem[] AnalyzeLiteralData(PgpLiteralData ld)
		{
			string fileName = ld.FileName;
			
			// if the file name is TAR - it is a TAR container this means that it contains information about the last modification time for each directory and file
			if (fileName.ToUpper().EndsWith(".TAR")) 
			{
				TarReader reader = new TarReader(ld.GetInputStream());
				IList infoList = BaseLib.CreateArrayList();
				while(reader.MoveNext()) 
				{
					// Entries use the two-argument constructor, so IsDirectory is false even for
					// archive directory entries.
					infoList.Add(new ContentItem(reader.Current.FileName, reader.Current.getModTime()));
				}
				return BaseLib.ToArray<ContentItem>(infoList);
			} 
			
			// else it is an regular OpenPGP file
			ContentItem[] fileInfoList = new ContentItem[1];
			// A non-archive gives exactly one item, carrying the name and time stored in the
			// literal packet.
			fileInfoList[0] = new ContentItem(fileName, ld.ModificationTime);
			return fileInfoList;
		}

		/**
		 * Lists keys ids of all of the signatures inside an encrypted packet.
		 * @param enc the OpenPGP encrypted data packet to check.
		 * @param signatureVerify if we are checking signature.
		 * @param keyStore the key ring collection.
		 * @param privateKeyStream the OpenPGP private key.
		 * @param passwd the OpenPGP private key password.
		 * @param publicKeyStream the OpenPGP public key.
		 * @return an array of signing key ids
		 */
		private long[] ListSigningKeysFromEncryptedData(PgpEncryptedDataList enc, bool signatureVerify, KeyStore keyStore, 
			Stream privateKeyStream, String passwd, Stream publicKeyStream)
		{
			PgpPrivateKey pgpPrivKey = null;
			PgpSecretKeyRingBundle secCollection = null;

			if (privateKeyStream != null)
			{
				secCollection = BaseLib.CreatePgpSecretKeyRingBundle(privateKeyStream, passwd);
			} 
			else 
			{
				secCollection = keyStore.secCollection;
			}

			PgpPublicKeyEncryptedData publicKeyEncryptedData = null;

			// Only public-key packets can be matched to a private key by id.
			foreach(Object encryptedDataObject in enc.GetEncryptedDataObjects()) 
			{
				// Ignore the other encryption packets they aren't going to contain a valid session key nor Key ID.
				if (encryptedDataObject is PgpPublicKeyEncryptedData)
				{
					publicKeyEncryptedData = (PgpPublicKeyEncryptedData) encryptedDataObject;
					pgpPrivKey = BaseLib.GetPrivateKey(secCollection, publicKeyEncryptedData.KeyId, passwd.ToCharArray());
					if (pgpPrivKey != null) break;
				}
			}

			if (pgpPrivKey == null) 
			{
				throw new WrongPrivateKeyException("secret key for message not found.");
			}
			Stream clear = null;
			try  
			{
				clear = publicKeyEncryptedData.GetDataStream(pgpPrivKey);
			} catch( PgpException pe)
			{
				throw BaseLib.newPGPException(pe);
			}

			PgpObjectFactory msgFactory = new PgpObjectFactory(clear);

			Object message = msgFactory.NextPgpObject();

			if (message is PgpCompressedData) 
			{
				PgpCompressedData cData = (PgpCompressedData) message;
				return ListSigningKeysFromCompressedData(cData);
			}
			
			if (message is PgpOnePassSignatureList) 
			{
				// With signatureVerify true, as the public caller passes, a one-pass list
				// directly inside the encryption yields its signer key ids here.
				if (signatureVerify) 
				{
					return ListSigningKeysFromOnePassSignatureList((PgpOnePassSignatureList) message);

				}
			}

			if (message is PgpSignatureList) 
			{
				return ListSigningKeysFromSignatureList((PgpSignatureList) message);
			}

			// Literal data with no signature, or an unskipped one-pass list, returns an empty
			// array.
			return new long[0];
		}

		/**
		 * Lists keys ids of all of the signatures for compressed OpenPGP data.
		 * @param cData the Compressed OpenPGP packet data to check.
		 * @return an array of signing key ids
		 * @throws PGPException for all general pgp issues.
		 */
		private long[] ListSigningKeysFromCompressedData(PgpCompressedData cData)
		{
			Stream compDataIn = null;
			try 
			{
				compDataIn = cData.GetDataStream();
			} 
			catch(PgpException pe)
			{
				throw BaseLib.newPGPException(pe);
			}

			PgpObjectFactory factory = new PgpObjectFactory(compDataIn);
			// Only the first object of the compressed layer is examined.
			Object message = factory.NextPgpObject();
			

			if (message is PgpOnePassSignatureList) 
			{
				return ListSigningKeysFromOnePassSignatureList((PgpOnePassSignatureList) message);
			} 
			
			if (message is PgpSignatureList) 
			{
				return ListSigningKeysFromSignatureList((PgpSignatureList) message);
			}

			return new long[0];
			
		}

		/**
		 * Lists all of the signature keys in an array.
		 * @param signatureList
		 * @return
		 */
		private long[] ListSigningKeysFromSignatureList(PgpSignatureList signatureList)
		{
			// The result has one id per signature in list order, and duplicates are kept.
			long[] signerKeyIds = new long[signatureList.Count];
			for (int i = 0; i != signatureList.Count; i++) 
			{
				signerKeyIds[i] =  signatureList[i].KeyId;
			}
			return signerKeyIds;
		}

		/**
		 * Lists all of the signature keys in an array.
		 * @param onePassList
		 * @return
		 */
		private long[] ListSigningKeysFromOnePassSignatureList(PgpOnePassSignatureList onePassList)
		{
			// The result has one id per one-pass entry in list order, and duplicates are kept.
			long[] signerKeyIds = new long[onePassList.Count];
			for (int i = 0; i != onePassList.Count; i++) 
			{
				signerKeyIds[i] =  onePassList[i].KeyId;
			}
			return signerKeyIds;
		}
	}
}

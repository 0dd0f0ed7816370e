using System;
using System.IO;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;

using CalvoRia.Pgp.Exceptions;

using Debug = System.Diagnostics.Debug;
using BC = CalvoRia.BC;

namespace CalvoRia.Pgp
{
	/// <summary>
	/// Provides functionality for cryptographic operations with OpenPGP messages
	/// </summary>
	public partial class PGPLib
	{
		#region Public Methods

		#region Decryption

		#region DecryptAndVerifyFile

		#region Helper Methods

		#region Non-PBE

		public bool DecryptAndVerifyFile(string encryptedFileName,  // path to the encrypted file
										string privateKeyFileName,	// path to the private key file
										string privateKeyPassword,	// password to private key
										string publicKeyFileName,	// path to the public key file
										string outputFileName		// output where the decrypted data goes
                                        ) // decrypt file and verifies the signed data
		{
			bool outputCreated = false;
			try
			{
				// All four files are opened before anything is read, so a missing key file fails
				// before the output file is created.
				using (Stream privateKeyStream = File.OpenRead(privateKeyFileName))
				using (Stream publicKeyStream = File.OpenRead(publicKeyFileName))
				using (Stream encryptedStream = File.OpenRead(encryptedFileName))
				using (Stream outputStream = File.Create(outputFileName))
				{
					outputCreated = true;
					return DecryptAndVerifyStream(encryptedStream, privateKeyStream, privateKeyPassword, publicKeyStream, outputStream);
				}
			}
			catch (Exception exception)
			{
				// The output file is created before any decryption, so on any failure after it was
				// created the partly written file is removed before the exception goes on.
				// File.Delete does not throw when the file does not exist.
				if (outputCreated)
					File.Delete(outputFileName);
				throw exception;
			}
		} //DecryptAndVerifyFile (non-PBE)

		#endregion

		#region PBE

		public bool DecryptAndVerifyFilePBE(string encryptedFileName,	// path to the encrypted file
                                            string decryptionPassword,  // password to decrypt the file
                                           string publicKeyFile,    // path to the public key file
                                           string outputFileName   // output where the decrypted data goes
                                           ) // decrypt file and verifies the signed data
		{
			try
			{

				using (Stream inputStream = File.OpenRead(encryptedFileName))
				using (Stream decoderStream = PgpUtilities.GetDecoderStream(inputStream))
				{
					PgpObjectFactory pgpFactory = new PgpObjectFactory(decoderStream);
					Object fileObject = null;
					try
					{
						// An IOException on the very first packet means the input is not OpenPGP
						// at all, so it is reported as NonPGPDataException instead of a raw I/O
						// error.
						fileObject = pgpFactory.NextPgpObject();
					}
					catch (IOException e)
					{
						throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
					}
					// the first object might be a PGP marker packet.
					if (fileObject is PgpMarker)
						fileObject = pgpFactory.NextPgpObject();

					bool verified = false;
					using (Stream outputFile = File.Create(outputFileName))
					{
						// Exactly one key source is passed on to the parsers. Here it is the
						// public key stream and the key store is null; the key store overload does
						// the reverse.
						if (fileObject is PgpEncryptedDataList)
						{
							PgpEncryptedDataList pgpEncryptedDataList = (PgpEncryptedDataList)fileObject;

                            // The public key file is opened only on the branches that can carry a
                            // signature. A literal packet on its own is written out without ever
                            // touching that file.
                            using (Stream publicKeyStream = File.OpenRead(publicKeyFile))
                            {
                                // Passing true asks the parser to check the signature, and it
                                // reports the result through verified.
                                ParsePBEEncryptedData(pgpEncryptedDataList, true, out verified, decryptionPassword, null, publicKeyStream, outputFile);
                            }
                            
						}
						else if (fileObject is PgpCompressedData)
						{
							PgpCompressedData pgpCompressedData = (PgpCompressedData)fileObject;

                            using (Stream publicKeyStream = File.OpenRead(publicKeyFile))
                            {
                                ParseCompressedData(pgpCompressedData, true, out verified, null, publicKeyStream, outputFile);
                            }
						}
						else if (fileObject is PgpLiteralData)
						{
							// A bare literal packet carries no signature, so verified stays false
							// and the method returns false even though the data was written.
							PgpLiteralData pgpLiteralData = (PgpLiteralData)fileObject;
							ParseLiteralData(pgpLiteralData, outputFile);
						}
						else
						{
							throw new NonPGPDataException("Unknown message format: " + fileObject);
						}
					}

					// The return value is the signature result only. Successful decryption without
					// a valid signature still yields false.
					if (verified)
						return true;
					return false;
				}
			}
			catch (SignatureException)
			{
				// bad signature, force not verified state
				return false;
			}
			catch (PgpException pgpE)
			{
				// The output file is deleted only for a PgpException, which is then wrapped by
				// newPGPException. Other exceptions propagate and leave the file as written.
				File.Delete(outputFileName);
				throw BC.BaseLib.newPGPException(pgpE);
			}
		} //DecryptAndVerFilePBE() (PBE)

		#endregion
		#endregion
		#endregion

		#region DecryptAndVerifyString

		#region Helper Methods

		#region Non-PBE

		public bool DecryptAndVerifyString(string inputString, string privateKey, string privateKeyPassword, string publicKey, out string outputString)
		{
			// The input string is turned into bytes as ASCII, which suits armored text. The
			// decrypted output is decoded as UTF-8.
			using (MemoryStream inputStream = new MemoryStream(BC.BaseLib.AsciiGetBytes(inputString)))
			using (MemoryStream outputMemoryStream = new MemoryStream(1024 * 1024))
			using (Stream privateStream = new MemoryStream(BC.BaseLib.AsciiGetBytes(privateKey)))
			using (Stream publicStream = new MemoryStream(BC.BaseLib.AsciiGetBytes(publicKey)))
			{
				outputString = string.Empty;
				bool verified = DecryptAndVerifyStream(inputStream, privateStream, privateKeyPassword, publicStream, outputMemoryStream);
				outputString = BC.BaseLib.UTF8GetString(outputMemoryStream.ToArray());

				return verified;
			}
		} // DecryptAndVerifyString (Non-PBE)

		public bool DecryptAndVerifyString(string inputString, FileInfo privateKeyFile, string privateKeyPassword, FileInfo publicKeyFile, out string outputString)
		{
			// The file arguments are checked before any stream is opened, so a null argument never
			// leaves half-opened streams behind.
			if (privateKeyFile == null) throw new ArgumentNullException("privateKeyFile");
			if (publicKeyFile == null) throw new ArgumentNullException("publicKeyFile");

			outputString = string.Empty;
			using (MemoryStream inputStream = new MemoryStream(BC.BaseLib.AsciiGetBytes(inputString)))
			using (MemoryStream outputMemoryStream = new MemoryStream(1024 * 1024))
			using (Stream privateStream = privateKeyFile.OpenRead())
			using (Stream publicStream = publicKeyFile.OpenRead())
			{
				bool verified = DecryptAndVerifyStream(inputStream, privateStream, privateKeyPassword, publicStream, outputMemoryStream);
				outputString = BC.BaseLib.UTF8GetString(outputMemoryStream.ToArray());
				return verified;
			}
		} // DecryptAndVerifyString (Non-PBE)

		/// <summary>
		/// These streams belong to the caller and are not disposed here; only the memory streams
		/// created in this method are.
		/// </summary>
		public bool DecryptAndVerifyString(string inputString, Stream privateKeyStream, string privateKeyPassword, Stream publicKeyStream, out string outputString)
		{
			if (privateKeyStream == null) throw new ArgumentNullException("privateKeyStream");
			if (publicKeyStream == null) throw new ArgumentNullException("publicKeyStream");

			outputString = string.Empty;
			using (MemoryStream inputStream = new MemoryStream(BC.BaseLib.AsciiGetBytes(inputString)))
			using (MemoryStream outputMemoryStream = new MemoryStream(1024 * 1024))
			{

				bool verified = DecryptAndVerifyStream(inputStream, privateKeyStream, privateKeyPassword, publicKeyStream, outputMemoryStream);
				outputString = BC.BaseLib.UTF8GetString(outputMemoryStream.ToArray());
				return verified;
			}
		} // DecryptAndVerifyString (Non-PBE)

		#endregion


		#region KeyStore

		/// <summary>
		/// Both the private key for decryption and the public keys for verification are looked up
		/// in the key store.
		/// </summary>
		public bool DecryptAndVerifyString(string inputString, KeyStore keyStore, string privateKeyPassword, out string outputString)
		{
			outputString = string.Empty;
			using (MemoryStream inputStream = new MemoryStream(BC.BaseLib.AsciiGetBytes(inputString)))
			using (MemoryStream outputMemoryStream = new MemoryStream(1024 * 1024))
			{

				bool verified = DecryptAndVerifyStream(inputStream, keyStore, privateKeyPassword, outputMemoryStream);
				outputString = BC.BaseLib.UTF8GetString(outputMemoryStream.ToArray());

				return verified;
			}
		}//DecryptAndVerifyString (KeyStore)

		#endregion
		#endregion
		#endregion

		#endregion

		#region DecryptAndVerifyFile

		#region Helper Methods

		#region Non-PBE

		public bool DecryptAndVerifyFile(string encryptedFileName,  // path to the encrypted file
										KeyStore keyStore,	        // the key store
										string privateKeyPassword,	// password to private key
										string outputFileName		// output where the decrypted data goes
                                        ) // decrypt file and verifies the signed data
		{
			bool outputCreated = false;
			try
			{
				// The encrypted file is opened before the output file is created, so a missing
				// input file leaves any existing output file in place.
				using (Stream encryptedStream = File.OpenRead(encryptedFileName))
				using (Stream outputStream = File.Create(outputFileName))
				{
					outputCreated = true;
					return DecryptAndVerifyStream(encryptedStream, keyStore, privateKeyPassword, outputStream);
				}
			}
			catch (Exception exception)
			{
				if (outputCreated)
					File.Delete(outputFileName);
				throw exception;
			}
		}//DecryptAndVerifyFile (KeyStore)

		#endregion

		#region PBE

		public bool DecryptAndVerifyFilePBE(string encryptedFileName,	// path to the encrypted file
                                            KeyStore keyStore,          // the key store
                                            string decryptionPassword,  // password to decrypt file
                                           string outputFileName   // output where the decrypted data goes
                                           ) // decrypt file and verifies the signed data
		{
			try
			{
				// verified is declared outside the using blocks because it is read after the
				// streams have been closed.
				bool verified = false;
				using (Stream inputStream = File.OpenRead(encryptedFileName))
				using (Stream decoderStream = PgpUtilities.GetDecoderStream(inputStream))
				{
					PgpObjectFactory pgpFactory = new PgpObjectFactory(decoderStream);
					Object fileObject = null;
					try
					{
						fileObject = pgpFactory.NextPgpObject();
					}
					catch (IOException e)
					{
						throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
					}
					// the first object might be a PGP marker packet.
					if (fileObject is PgpMarker)
						fileObject = pgpFactory.NextPgpObject();

					using (Stream outputFile = File.Create(outputFileName))
					{
						if (fileObject is PgpEncryptedDataList)
						{
							PgpEncryptedDataList pgpEncryptedDataList = (PgpEncryptedDataList)fileObject;
                            // Password-based decryption with the key store as the only source of
                            // public keys for verification; the key stream argument is null.
                            ParsePBEEncryptedData(pgpEncryptedDataList, true, out verified, decryptionPassword, keyStore, null, outputFile);
                            
						}
						else if (fileObject is PgpCompressedData)
						{
							PgpCompressedData pgpCompressedData = (PgpCompressedData)fileObject;

                            ParseCompressedData(pgpCompressedData, true, out verified, keyStore, null, outputFile);
                            
						}
						else if (fileObject is PgpLiteralData)
						{
							PgpLiteralData pgpLiteralData = (PgpLiteralData)fileObject;
							ParseLiteralData(pgpLiteralData, null, outputFile);
						}
						else
						{
							throw new NonPGPDataException("Unknown message format: " + fileObject);
						}
					}
				}

				if (verified)
					return true;
				return false;
			}
			catch (SignatureException)
			{
				// bad signature, force not verified state
				return false;
			}
			catch (PgpException pgpE)
			{
				File.Delete(outputFileName);
				throw BC.BaseLib.newPGPException(pgpE);
			}
		}//DecryptAndVerifyFile (PBE)

		#endregion
		#endregion

		#endregion

		#region DecryptFile

		#region Helper Methods

		#region Non-PBE

		public string DecryptFile(FileInfo encryptedFile,       // path to the encrypted file
								FileInfo privateKeyFile,		// path to the private key file
								string privateKeyPassword,		// password to private key
								FileInfo outputFile				// output where the Decrypted data goes
								)
		{
			// The FileInfo arguments are checked up front because the catch block needs
			// outputFile.FullName to remove partial output.
			if (encryptedFile == null) throw new ArgumentNullException("encryptedFile");
			if (privateKeyFile == null) throw new ArgumentNullException("privateKeyFile");
			if (outputFile == null) throw new ArgumentNullException("outputFile");

			bool outputCreated = false;

			try
			{
				using (Stream encryptedStream = encryptedFile.OpenRead())
				using (Stream privateKeyStream = privateKeyFile.OpenRead())
				using (Stream outputStream = outputFile.Create())
				{
					outputCreated = true;
					string returnString = DecryptStream(encryptedStream, privateKeyStream, privateKeyPassword, outputStream);
					return returnString;
				}
			}
			catch (Exception exception)
			{
				if (outputCreated)
					File.Delete(outputFile.FullName);
				throw exception;
			}
		} //DecryptFile

		/// <summary>
		/// The private key file is opened here and closed after the stream-based overload returns,
		/// whatever its outcome.
		/// </summary>
		public string DecryptFile(string encryptedFileName, // path to the encrypted file
								string privateKeyFileName,	// path to the private key file
								string privateKeyPassword,	// password to private key
								string outputFileName		// output where the Decrypted data goes
                                ) // parses the given Encrypted document
		{

			using (Stream privateKeyStream = File.OpenRead(privateKeyFileName))
			{
				string returnString = this.DecryptFile(encryptedFileName, privateKeyStream, privateKeyPassword, outputFileName);
				return returnString;
			}
		} // DecryptFile

		/// <summary>
		/// The caller's private key stream is read but not disposed; only the encrypted and output
		/// files are closed here.
		/// </summary>
		public string DecryptFile(string encryptedFileName,	// path to the encrypted file
                                    Stream privateKeyStream,	// Stream to private key file
                                    string privateKeyPassword,	// password to private key
                                    string outputFileName   // output where the Decrypted data goes
                                    ) // parses the given Encrypted document
		{
			bool outputCreated = false;
			try
			{
				using (Stream encryptedStream = File.OpenRead(encryptedFileName))
				using (Stream outputStream = File.Create(outputFileName))
				{
					outputCreated = true;
					string returnString = this.DecryptStream(encryptedStream, privateKeyStream, privateKeyPassword, outputStream);
					return returnString;
				}
			}
			catch (Exception exception)
			{
				if (outputCreated)
					File.Delete(outputFileName);
				throw exception;
			}
		} //DecryptFile

		#endregion

		#region PBE

		public string DecryptFilePBE(string encryptedFileName,  // path to the encrypted file
									string password,            // the password
									string outputFileName		// path where the output should go
                                    ) // parses the given Encrypted document
		{
			// Stays empty unless the message holds a literal packet that carries a file name.
			string fileName = string.Empty;
			bool outputCreated = false;
			try
			{
				using (Stream inputStream = File.OpenRead(encryptedFileName))
				using (Stream decoderStream = PgpUtilities.GetDecoderStream(inputStream))
				{
					BC.PgpObjectFactory2 pgpFactory = new BC.PgpObjectFactory2(decoderStream);
					Object fileObject = null;
					try
					{
						fileObject = pgpFactory.NextPgpObject();
					}
					catch (IOException e)
					{
						throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
					}
					// the first object might be a PGP marker packet.
					if (fileObject is PgpMarker)
						fileObject = pgpFactory.NextPgpObject();

					bool verified = false;
					using (Stream outFile = File.Create(outputFileName))
					{
						outputCreated = true;
						if (fileObject is PgpEncryptedDataList)
						{
							PgpEncryptedDataList pgpEncryptedDataList = (PgpEncryptedDataList)fileObject;

							// Passing false skips signature checking. No key store or public key
							// is supplied, and the verified result is not used.
							fileName = ParsePBEEncryptedData(pgpEncryptedDataList, false, out verified, password, null, null, outFile);
						}
						else if (fileObject is PgpCompressedData)
						{
							PgpCompressedData pgpCompressedData = (PgpCompressedData)fileObject;

							fileName = ParseCompressedData(pgpCompressedData, false, out verified, null, null, outFile);
						}
						else if (fileObject is PgpLiteralData)
							fileName = ParseLiteralData((PgpLiteralData)fileObject, outFile);
						else if (fileObject == null)
						{
							throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
						}
						else
							throw new NonPGPDataException("Unknown message format: " + fileObject);
					} // var outFile disposed
				}
			}
			catch (Exception ex)
			{
				if (outputCreated)
					File.Delete(outputFileName);
				// A PgpException is wrapped by newPGPException; any other exception is rethrown as
				// it is. In both cases an output file created here has been deleted first.
				if (ex is PgpException)
					throw BC.BaseLib.newPGPException((PgpException)ex);
				else
					throw ex;
			}

			// Returns the file name stored in the message, which may be empty.
			return fileName;
		} //DecryptFilePBE

		#endregion
		#endregion

		#endregion

		#region DecryptBytes

		#region Helper Methods

		#region Non-PBE

		public string DecryptBytes(byte[] encryptedBytes,	// encrypted byteArray
									byte[] privateKeyBytes, // byteArray of private key
									string privateKeyPassword, // password to private key
									out byte[] outputBytes // output where the Decrypted data goes
									)
		{
			// MemoryStream throws ArgumentNullException for a null byte array, so null input fails
			// before any decoding starts.
			using (Stream encryptedStream = new MemoryStream(encryptedBytes))
			using (MemoryStream outputStream = new MemoryStream(1024 * 1024))
			using (Stream privateKeyStream = new MemoryStream(privateKeyBytes))
			{
				string returnString = DecryptStream(encryptedStream, privateKeyStream, privateKeyPassword, outputStream);
				// The whole plaintext is copied out as one array, so its size is bounded by
				// available memory.
				outputBytes = outputStream.ToArray();
				return returnString;
			}
		} //DecryptBytes

		#endregion
		#endregion

		#endregion

		#region DecryptStream

		#region Helper Methods

		#region Non-PBE

		#region shortened

		/// <summary>
		/// Decrypt the data from the provided stream and writes the resulting plaintext to the output stream
		/// </summary>
		/// <param name="encryptedStream">Stream containing the encrypted data.</param>
		/// <param name="privateKeyStream">Stream containing the PrivateKey.</param>
		/// <param name="privateKeyPassword">The Private Keys password - AKA. Passphrase.</param>
		/// <param name="outputStream">Stream to write the new plaintext to.</param>
		/// <returns>The file name stored in the message, or an empty string.</returns>
		public string DecryptStream(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword, Stream outputStream)
		{
			string returnString = string.Empty;
			try
			{
				// GetDecoderStream detects armored input and returns an ArmoredInputStream for it;
				// binary input is read as it is.
				using (Stream inputStream = PgpUtilities.GetDecoderStream(encryptedStream))
				{
					if (inputStream is ArmoredInputStream)
					{
						// clear text then just decompress
						ArmoredInputStream a = (ArmoredInputStream)inputStream;
						// Clear-signed text is not an encrypted packet sequence. Its text is
						// extracted as it stands, without any signature check, and there is no
						// stored file name to return.
						if (a.IsClearText())
						{
							ClearSignedHelper clearSignedHelper = new ClearSignedHelper();
							clearSignedHelper.simpleExtract(a, outputStream);

							// no filename with clear signed
							return string.Empty;
						}
					}

					PgpObjectFactory pgpFactory = new PgpObjectFactory(inputStream);
					Object fileObject = null;
					try
					{
						// the first object might be a PGP marker packet.
						fileObject = pgpFactory.NextPgpObject();
					}
					catch (IOException e)
					{
						throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
					}
					// Only one leading marker packet is skipped; the packet after it decides which
					// branch is taken.
					if (fileObject is PgpMarker)
					{
						fileObject = pgpFactory.NextPgpObject();
						Debug("OpenPGP marker packet present.");
					}

					// obtain all required streams
					bool verified = false;
					if (fileObject is PgpEncryptedDataList)
					{
						PgpEncryptedDataList pgpEncryptedDataList = (PgpEncryptedDataList)fileObject;
						// The key stream serves as the private key source. verified is required by
						// the signature but is not used by this method.
						returnString = ParseEncryptedData(pgpEncryptedDataList, false, out verified, null, privateKeyStream, privateKeyPassword, null, outputStream);
					}
					else if (fileObject is PgpCompressedData)
					{
						PgpCompressedData pgpCompressedData = (PgpCompressedData)fileObject;
						// Compressed data at the top level means the message was never encrypted,
						// so no private key is needed.
						returnString = ParseCompressedData(pgpCompressedData, false, out verified, null, null, outputStream);
					}
					else if (fileObject is PgpOnePassSignatureList)
					{
						PgpOnePassSignatureList pgpOnePassSignatureList = (PgpOnePassSignatureList)fileObject;
						// A one-pass signed message is unpacked without keys, so its signature is
						// not checked here.
						returnString = ParseSignedData(pgpOnePassSignatureList, pgpFactory, null, null, outputStream);
					}
					else if (fileObject is PgpSignatureList)
					{
						PgpSignatureList signatureList = (PgpSignatureList)fileObject;
						// A signature list that comes before the data is handled by the version 3
						// parser.
						returnString = ParseSignedDataVersion3(signatureList, pgpFactory, null, null, outputStream);
					}
					else if (fileObject is PgpLiteralData)
					{
						PgpLiteralData pgpLiteralData = (PgpLiteralData)fileObject;
						returnString = ParseLiteralData(pgpLiteralData, outputStream);
					}
					else if (fileObject == null)
					{
						throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
					}
					else
					{
						throw new NonPGPDataException("Unknown message format: " + fileObject);
					}


					return returnString;
				}
			}
			catch (PgpException PgpE)
			{
				throw BC.BaseLib.newPGPException(PgpE);
			}
		}//DecryptStream

		#endregion

		#endregion


		#region KeyStore

		/// <summary>
		/// Decrypt the data from the provided stream and writes the resulting plaintext to the output stream.
		/// </summary>
		/// <param name="encryptedStream">Stream containing the encrypted data.</param>
		/// <param name="keyStore">An Viable PGP KeyStore.</param>
		/// <param name="privateKeyPassword">The Private Keys password - AKA. Passphrase.</param>
		/// <param name="outputStream">Stream to write the new plaintext to.</param>
		/// <returns>The file name stored in the message, or an empty string.</returns>
		public string DecryptStream(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword, Stream outputStream)
		{
			string returnString = string.Empty;
			try
			{
				using (Stream inputStream = PgpUtilities.GetDecoderStream(encryptedStream))
				{
					if (inputStream is ArmoredInputStream)
					{
						// clear text then just decompress
						ArmoredInputStream a = (ArmoredInputStream)inputStream;
						if (a.IsClearText())
						{
							ClearSignedHelper clearSignedHelper = new ClearSignedHelper();
							clearSignedHelper.simpleExtract(a, outputStream);

							// no filename with clear signed
							return string.Empty;
						}
					}

					PgpObjectFactory pgpFactory = new PgpObjectFactory(inputStream);
					Object fileObject = null;
					try
					{
						// the first object might be a PGP marker packet.
						fileObject = pgpFactory.NextPgpObject();
					}
					catch (IOException e)
					{
						throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
					}
					if (fileObject is PgpMarker)
						fileObject = pgpFactory.NextPgpObject();

					// obtain all required streams
					bool verified = false;
					if (fileObject is PgpEncryptedDataList)
					{
						PgpEncryptedDataList pgpEncryptedDataList = (PgpEncryptedDataList)fileObject;
						// Same dispatch as the stream-key overload, except that the private key is
						// looked up in the key store.
						returnString = ParseEncryptedData(pgpEncryptedDataList, false, out verified, keyStore, null, privateKeyPassword, null, outputStream);
					}
					else if (fileObject is PgpCompressedData)
					{
						PgpCompressedData pgpCompressedData = (PgpCompressedData)fileObject;
						returnString = ParseCompressedData(pgpCompressedData, false, out verified, null, null, outputStream);
					}
					else if (fileObject is PgpOnePassSignatureList)
					{
						PgpOnePassSignatureList pgpOnePassSignatureList = (PgpOnePassSignatureList)fileObject;
						returnString = ParseSignedData(pgpOnePassSignatureList, pgpFactory, null, null, outputStream);
					}
					else if (fileObject is PgpSignatureList)
					{
						PgpSignatureList signatureList = (PgpSignatureList)fileObject;
						returnString = ParseSignedDataVersion3(signatureList, pgpFactory, null, null, outputStream);
					}
					else if (fileObject is PgpLiteralData)
					{
						PgpLiteralData pgpLiteralData = (PgpLiteralData)fileObject;
						returnString = ParseLiteralData(pgpLiteralData, outputStream);
					}
					else if (fileObject == null)
					{
						throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
					}
					else
					{
						throw new NonPGPDataException("Unknown message format: " + fileObject);
					}
				}
			}
			catch (PgpException PgpE)
			{
				throw BC.BaseLib.newPGPException(PgpE);
			}
			// Every branch either assigns returnString or throws, except the clear-signed path,
			// which returns early.
			return returnString;
		}//DecryptStream with KeyStore and returns filename

		#endregion
		#endregion

		#endregion

		#endregion

		#region Decrypt to folder

		#region shortened

		/// <summary>
		/// Same as DecryptStreamInFolder, under a shorter name.
		/// </summary>
		public string[] DecryptTo(Stream encryptedPGPStream, KeyStore keyStore, string privateKeyPassword, string outputFolderName)
		{
			return DecryptStreamInFolder(encryptedPGPStream, keyStore, privateKeyPassword, outputFolderName);
		}

		public string[] DecryptStreamInFolder(Stream encryptedPGPStream, KeyStore keyStore, string privateKeyPassword, string outputFolderName)
		{
			// Holds the names returned by whichever parser handles the message.
			string[] returnStrings = new String[0];
			try
			{
				using (Stream inputStream = PgpUtilities.GetDecoderStream(encryptedPGPStream))
				{
					PgpObjectFactory pgpFactory = new PgpObjectFactory(inputStream);
					Object fileObject = null;

					try
					{
						// the first object might be a PGP marker packet.
						fileObject = pgpFactory.NextPgpObject();
					}
					catch (IOException e)
					{
						throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
					}
					if (fileObject is PgpMarker)
						fileObject = pgpFactory.NextPgpObject();

					// obtain all required streams
					if (fileObject is PgpEncryptedDataList)
					{
						PgpEncryptedDataList pgpEncryptedDataList = (PgpEncryptedDataList)fileObject;
						// Each parser writes into the folder and returns the names of what it
						// wrote there.
						returnStrings = ParseEncryptedDataTo(pgpEncryptedDataList, false, keyStore, null, privateKeyPassword, null, outputFolderName);
					}
					else if (fileObject is PgpCompressedData)
					{
						PgpCompressedData pgpCompressedData = (PgpCompressedData)fileObject;
						returnStrings = ParseCompressedDataTo(pgpCompressedData, false, keyStore, null, outputFolderName);
					}
					else if (fileObject is PgpOnePassSignatureList)
					{
						PgpOnePassSignatureList pgpOnePassSignatureList = (PgpOnePassSignatureList)fileObject;
						returnStrings = ParseSignedDataTo(pgpOnePassSignatureList, pgpFactory, null, null, outputFolderName);
					}
					else if (fileObject is PgpSignatureList)
					{
						PgpSignatureList signatureList = (PgpSignatureList)fileObject;
						returnStrings = ParseSignedDataVersion3To(signatureList, pgpFactory, null, null, outputFolderName);
					}
					else if (fileObject is PgpLiteralData)
					{
						PgpLiteralData pgpLiteralData = (PgpLiteralData)fileObject;
						// A plain literal message is written into the folder without any key being
						// used.
						returnStrings = ParseLiteralDataTo(pgpLiteralData, null, outputFolderName);
					}
					else if (fileObject == null)
					{
						throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
					}
					else
					{
						throw new NonPGPDataException("Unknown message format: " + fileObject);
					}
				}
			}
			catch (PgpException PgpE)
			{
				// OpenPGP errors are wrapped the same way as in DecryptStream. Files already
				// written to the folder are left in place.
				throw BC.BaseLib.newPGPException(PgpE);
			}

			return returnStrings;
		}//DecryptStream with KeyStore and returns filenames
		#endregion

		#endregion
	}
}

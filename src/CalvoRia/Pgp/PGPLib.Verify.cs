using System;
using System.IO;
using System.Collections;
using System.Text;
using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Tar;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;

namespace CalvoRia.Pgp
{
	/// <summary>
	///     Main class for encrypting, decrypting, signing and verifying files.
	/// </summary>
	public partial class PGPLib
	{
		/// <summary>
		///     Verifies PGP signed string and returns the original plain text.
		/// </summary>
		/// <param name="signedString">
		///     The signed string.
		/// </param>
		/// <param name="publicKeyFile">
		///     The file containing the public key.
		/// </param>
		/// <param name="plainText">
		///     The original unsigned plain text.
		/// </param>
		/// <returns> Signature verification status
		/// </returns>
		/// <throws>  PGPException </throws>
		public bool VerifyString(string signedString, FileInfo publicKeyFile, out string plainText)
		{
			if (publicKeyFile == null)
			{
				throw new System.ArgumentNullException("publicKeyFile");
			}

			// The public-key overloads turn the text into bytes with BaseLib.AsciiGetBytes. The
			// key store overload uses UTF-8 instead.
			using (Stream inputStream = new MemoryStream(BaseLib.AsciiGetBytes(signedString)))
			{
				// 1024 * 1024 is only the starting capacity of 1 MiB. The MemoryStream grows if
				// the content is larger.
				using (var outputStream = new MemoryStream(1024 * 1024))
				{
					using (Stream publicKeyStream = publicKeyFile.OpenRead())
					{
						var check = VerifyStream(inputStream, publicKeyStream, outputStream);

						// Output bytes are decoded as UTF-8, whatever encoding was used for the
						// input.
						plainText = BaseLib.UTF8GetString(outputStream);

						return check;
					}
				}
			}
		}

		/// <summary>
		///     Verifies PGP signed string using a public key. The public key could also be with File System Path
		/// </summary>
		/// <param name="signedString">
		///     The signed string.
		/// </param>
		/// <param name="publicKey">
		///     String with the public key or a File System Path pointing to a public key file.
		/// </param>
		/// <param name="plainText">
		///     The original unsigned plain text.
		/// </param>
		/// <returns> Signature verification status
		/// </returns>
		/// <throws>  PGPException </throws>
		public bool VerifyString(string signedString, string publicKey, out string plainText)
		{
			// A string that names an existing file is treated as a key file path. Anything else is
			// parsed as armoured key text.
			if (File.Exists(publicKey))
			{
				return VerifyString(signedString, new FileInfo(publicKey), out plainText);
			}

			using (Stream inputStream = new MemoryStream(BaseLib.AsciiGetBytes(signedString)))
			{
				using (var outputStream = new MemoryStream(1024 * 1024))
				{
					using (Stream publicKeyStream = new MemoryStream(BaseLib.AsciiGetBytes(publicKey)))
					{
						var check = VerifyStream(inputStream, publicKeyStream, outputStream);

						plainText = BaseLib.UTF8GetString(outputStream);

						return check;
					}
				}
			}
		}


		/// <summary>
		///     Verifies PGP signed string using local Keystore.
		/// </summary>
		/// <param name="signedString">
		///     The signed string.
		/// </param>
		/// <param name="keyStore">
		///     The local Keystore containing all secret keys.
		/// </param>
		/// <param name="plainText">
		///     The original unsigned plain text.
		/// </param>
		/// <returns> Signature verification status
		/// </returns>
		/// <throws>  PGPException </throws>
		public bool VerifyString(string signedString, KeyStore keyStore, out string plainText)
		{
			// This overload uses UTF-8 to turn the signed text into bytes, unlike the ASCII used
			// by the public-key overloads.
			Stream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(signedString));
			var outputStream = new MemoryStream(1024 * 1024);
			bool isVerified = VerifyStream(inputStream, keyStore, outputStream);

			byte[] temp = outputStream.ToArray();
			plainText = Encoding.UTF8.GetString(temp, 0, temp.Length);
			return isVerified;
		}

		/// <summary>
		///     Verifies PGP signed string using a public key stream.
		/// </summary>
		/// <param name="signedString">
		///     The signed string.
		/// </param>
		/// <param name="publicKeyStream">
		///     The stream containing the public key.
		/// </param>
		/// <returns> Signature verification status
		/// </returns>
		/// <throws>  PGPException </throws>
		public bool VerifyString(string signedString, Stream publicKeyStream)
		{
			Stream inputStream = new MemoryStream(BaseLib.AsciiGetBytes(signedString));
			// A null output stream means the signed content is not written anywhere; only the
			// status is returned.
			var isVerified = VerifyStream(inputStream, publicKeyStream, null);
			return isVerified;
		}

		/// <summary>
		///     Verifies Signed stream using a public key stream.
		/// </summary>
		/// <param name="dataFileStream">
		///     The data stream.
		/// </param>
		/// <param name="publicKeyStream">
		///     The stream containing the public key.
		/// </param>
		/// <returns> Signature verification status
		/// </returns>
		/// <throws>  PGPException </throws>
		/// <throws>  NonPGPDataException </throws>
		public bool VerifyStream(Stream dataFileStream, Stream publicKeyStream)
		{
			// The content goes into a MemoryStream that is then dropped, so only the status
			// reaches the caller.
			return VerifyStream(dataFileStream, publicKeyStream, new MemoryStream());
		}

		/// <summary>
		///     Verifies Signed stream using a public key stream.
		///     <p>
		///         This function additionally can write any cleartext data in the specified outputFileStream. Use NULL if you do not
		///         want this to happen.
		/// </summary>
		/// <param name="dataFileStream">
		///     The Signed data stream.
		/// </param>
		/// <param name="publicKeyStream">
		///     The stream containing the public key.
		/// </param>
		/// <param name="outputFileStream">
		///     The output stream, which will contain the signed and not encrypted data.
		/// </param>
		/// <returns> Signature verification status
		/// </returns>
		/// <throws>  PGPException </throws>
		/// <throws>  NonPGPDataException </throws>
		public bool VerifyStream(Stream dataFileStream, Stream publicKeyStream, Stream outputFileStream)
		{
			// GetDecoderStream decides between armoured and binary input. Only armoured input can
			// be clear-signed, so binary data skips straight to packet parsing.
			dataFileStream = PgpUtilities.GetDecoderStream(dataFileStream);
			if ((dataFileStream is ArmoredInputStream))
			{
				var aStream = (ArmoredInputStream)dataFileStream;

				// A clear-signed message is readable text followed by a signature block, not a
				// packet sequence, so PgpObjectFactory cannot parse it and it goes to the helper.
				// The key store is null because the key comes from publicKeyStream.
				if (aStream.IsClearText())
				{
					var clearSignedHelper = new ClearSignedHelper();
					try
					{
						return clearSignedHelper.verify(aStream, null, publicKeyStream, outputFileStream);
					}
					catch (SignatureException)
					{
						// A signature that fails to check is reported as false rather than as an
						// exception. Every signed branch below does the same.
						return false;
					}
				}
			}
			var pgpF = new PgpObjectFactory(dataFileStream);

			object pgpObject = null;

			try
			{
				pgpObject = pgpF.NextPgpObject();
			}
			catch (IOException e)
			{
				// Failing on the very first packet means the input is not OpenPGP at all, so it
				// gets its own exception type.
				throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
			}

			// A marker packet can come before the real content, as InternalEncryptFile writes for
			// archived folders. Only one marker is skipped.
			if (pgpObject is PgpMarker)
			{
				pgpObject = pgpF.NextPgpObject();
			}

			var isSigned = false;

			if (pgpObject is PgpCompressedData)
			{
				try
				{
					// The compressed packet may or may not hold a signature. ParseCompressedData
					// reports which through isSigned, and that decides the result.
					ParseCompressedData((PgpCompressedData)pgpObject, true, out isSigned, null, publicKeyStream, outputFileStream);
				}
				catch (SignatureException)
				{
					return false;
				}
			}
			else if (pgpObject is PgpOnePassSignatureList)
			{
				var signatureList = (PgpOnePassSignatureList)pgpObject;
				try
				{
					// isSigned is set before parsing, so a failed check can only change the result
					// through the SignatureException path.
					isSigned = true;
					ParseSignedData(signatureList, pgpF, null, publicKeyStream, outputFileStream);
				}
				catch (SignatureException)
				{
					return false;
				}
			}
			else if (pgpObject is PgpSignatureList)
			{
				var signatureList = (PgpSignatureList)pgpObject;
				try
				{
					isSigned = true;
					// Old-style signatures put the signature list before the content, unlike the
					// one-pass form above.
					ParseSignedDataVersion3(signatureList, pgpF, null, publicKeyStream, outputFileStream);
				}
				catch (SignatureException)
				{
					return false;
				}
			}
			else if (pgpObject is PgpLiteralData)
			{
				var literalData = (PgpLiteralData)pgpObject;
				// Literal data carries no signature. Its content is still written to the output,
				// but the method returns false below.
				ParseLiteralData(literalData, outputFileStream);
			}
			else if (pgpObject is PgpEncryptedDataList)
			{
				// Encrypted input is refused here rather than decrypted. The caller is pointed to
				// the decrypting methods.
				throw new FileIsEncryptedException(
					@"The supplied data is not only signed but also encrypted. Please use the DecryptAndVerify or Decrypt methods in order to extract the encrypted contents.");
			}
			else
			{
				throw new NonPGPDataException("Unknown message format: " + pgpObject);
			}

			// Unsigned content returns false even though it may already have been written to the
			// output.
			if (isSigned == false)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		///     Verifies Signed stream using a Keystore.
		///     <p>
		///         This function additionally can write any cleartext data in the specified outputFileStream. Use NULL if you do not
		///         want this to happen.
		/// </summary>
		/// <param name="dataFileStream">
		///     The Signed data stream.
		/// </param>
		/// <param name="keyStore">
		///     The local Keystore containing all secret keys.
		/// </param>
		/// <param name="outputFileStream">
		///     The output stream, which will contain the signed and not encrypted data.
		/// </param>
		/// <returns> Signature verification status
		/// </returns>
		/// <throws>  PGPException </throws>
		/// <throws>  NonPGPDataException </throws>
		public bool VerifyStream(Stream dataFileStream, KeyStore keyStore, Stream outputFileStream)
		{
			dataFileStream = PgpUtilities.GetDecoderStream(dataFileStream);
			if ((dataFileStream is ArmoredInputStream))
			{
				var aStream = (ArmoredInputStream)dataFileStream;

				if (aStream.IsClearText())
				{
					var clearSignedHelper = new ClearSignedHelper();
					try
					{
						// Same flow as the public-key overload, but the key is looked up in
						// keyStore, so the stream argument is null.
						return clearSignedHelper.verify(aStream, keyStore, null, outputFileStream);
					}
					catch (SignatureException)
					{
						return false;
					}
				}
			}
			var pgpF = new PgpObjectFactory(dataFileStream);

			object pgpObject = null;

			try
			{
				pgpObject = pgpF.NextPgpObject();
			}
			catch (IOException e)
			{
				throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
			}

			if (pgpObject is PgpMarker)
			{
				pgpObject = pgpF.NextPgpObject();
			}

			var isSigned = false;

			if (pgpObject is PgpCompressedData)
			{
				try
				{
					ParseCompressedData((PgpCompressedData)pgpObject, true, out isSigned, keyStore, null, outputFileStream);
				}
				catch (SignatureException)
				{
					return false;
				}
			}
			else if (pgpObject is PgpOnePassSignatureList)
			{
				var signatureList = (PgpOnePassSignatureList)pgpObject;
				try
				{
					isSigned = true;
					ParseSignedData(signatureList, pgpF, keyStore, null, outputFileStream);
				}
				catch (SignatureException)
				{
					return false;
				}
			}
			else if (pgpObject is PgpSignatureList)
			{
				try
				{
					isSigned = true;
					ParseSignedDataVersion3((PgpSignatureList)pgpObject, pgpF, keyStore, null, outputFileStream);
				}
				catch (SignatureException)
				{
					return false;
				}
			}
			else if (pgpObject is PgpLiteralData)
			{
				var literalData = (PgpLiteralData)pgpObject;
				ParseLiteralData(literalData, outputFileStream);
			}
			else if (pgpObject is PgpEncryptedDataList)
			{
				throw new FileIsEncryptedException(
					@"The supplied data is not only signed but also encrypted. Please use the DecryptAndVerify or Decrypt methods in order to extract the encrypted contents.");
			}
			else
			{
				// This overload throws PGPException for an unknown format, while the public-key
				// overload throws NonPGPDataException.
				throw new PGPException("Unknown message format: " + pgpObject);
			}

			// True only when a signature was found and no SignatureException was raised.
			return isSigned;
		}

		/// <summary>
		///     Verifies Signed file using a public key file.
		/// </summary>
		/// <param name="dataFileName">
		///     The Signed data file.
		/// </param>
		/// <param name="publicKeyFileName">
		///     The file containing the public key.
		/// </param>
		/// <returns> Signature verification status
		/// </returns>
		/// <throws>  PGPException </throws>
		/// <throws>  NonPGPDataException </throws>
		public bool VerifyFile(string dataFileName, string publicKeyFileName)
		{
			using (Stream publicKey = File.OpenRead(publicKeyFileName))
			{
				using (Stream data = File.OpenRead(dataFileName))
				{
					return VerifyStream(data, publicKey);
				}
			}
		}

		/// <summary>
		///     Verifies Signed file using a public key file.
		///     <p>
		///         This function additionally can write any cleartext data in the specified outputFileName.
		///         If the input file is not clear-signed the function will also write the inner data in the
		///         output file (but there is a separate function for that and if you do not need it you
		///         can use the VerifyFile(inputFile, publicKeyFile) method).
		///         <p>
		///             Unlike the other overload, this function writes to "outputFileName" only if the file will be verified. This
		///             means that there will be no such file written if there is a circum stance which prevents the
		///             verification (missing or invalid key)
		/// </summary>
		/// <param name="dataFileName">
		///     The Signed data file.
		/// </param>
		/// <param name="publicKeyFileName">
		///     The file containing the public key.
		/// </param>
		/// <param name="outputFileName">
		///     output file
		/// </param>
		/// <returns> Signature verification status
		/// </returns>
		/// <throws>  PGPException </throws>
		public bool VerifyFile(string dataFileName, string publicKeyFileName, string outputFileName)
		{
			bool outputCreated = false;
			try
			{
				using (Stream publicKey = File.OpenRead(publicKeyFileName))
				{
					using (Stream data = File.OpenRead(dataFileName))
					{
						// The output file is created before verification starts. A result of false
						// that raises no exception still leaves the file in place.
						using (Stream output = File.Create(outputFileName))
						{
							outputCreated = true;
							return VerifyStream(data, publicKey, output);
						}
					}
				}
			}
			catch (Exception e)
			{
				// On any exception the output file is deleted, so no partial output is left
				// behind, and the exception is then rethrown.
				if (outputCreated)
				{
					File.Delete(outputFileName);
				}
				throw e;
			}
		}


		/// <summary>
		///     Verifies Signed file using a Keystore.
		///     <p>
		///         This function additionally can write any cleartext data in the specified outputFileName.
		///         If the input file is not clear-signed the function will also write the inner data in the
		///         output file (but there is a separate function for that and if you do not need it you
		///         can use the VerifyFile(inputFile, publicKeyFile) method).
		///         <p>
		///             Unlike the other overload, this function writes to "outputFileName" only if the file will be verified. This
		///             means that there will be no such file written if there is a circum stance which prevents the
		///             verification (missing or invalid key)
		/// </summary>
		/// <param name="dataFileName">
		///     The Signed data file.
		/// </param>
		/// <param name="keyStore">
		///     The local Keystore containing all secret keys.
		/// </param>
		/// <param name="outputFileName">
		///     output file
		/// </param>
		/// <returns> Signature verification status
		/// </returns>
		/// <throws>  PGPException </throws>
		public bool VerifyFile(string dataFileName, KeyStore keyStore, string outputFileName)
		{
			bool outputCreated = false;
			try
			{
				using (Stream data = File.OpenRead(dataFileName))
				{
					using (Stream output = File.Create(outputFileName))
					{
						outputCreated = true;
						return VerifyStream(data, keyStore, output);
					}
				}
			}
			catch (Exception e)
			{
				// Same cleanup as the public-key overload: the output file is removed before
				// rethrowing.
				if (outputCreated)
				{
					File.Delete(outputFileName);
				}
				throw e;
			}
		}

		private void InternalEncryptFile(FileInfo file, PgpPublicKey[] publicKeys, FileInfo outputFile, bool asciiArmor,
			bool withIntegrityCheck)
		{
			var dataIsDirectory = false;
			FileInfo dataFile = file;

			// A folder cannot be streamed into a literal packet directly, so it is archived into a
			// single tar file first.
			if ((file.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
			{
				// this is a directory; we need to tar it before encrypting
				dataIsDirectory = true;

				// The archive goes to the temp folder under the output name. For example, output
				// "docs.pgp" gives "<temp>\docs.tar".
				var tmpTarFile = Path.Combine(
					Path.GetTempPath(),
					Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");

				dataFile = new FileInfo(tmpTarFile);

				var outStream = dataFile.Create();
				try
				{
					var tarWriter = new TarWriter(outStream);
					tarWriter.writeFileEntry(new TarEntry(file));
					// The tar writer must be closed before encryption opens the archive, or its
					// contents may not yet be written out.
					tarWriter.close();
				}
				catch
				{
					outStream.Close();
					dataFile.Delete();
					throw;
				}
			}

			// dataIsDirectory goes through as writePgpMarker, so only archived folders get a
			// marker packet in front.
			try
			{
				InternalEncryptFile(dataFile, publicKeys, outputFile, asciiArmor, withIntegrityCheck, dataIsDirectory);
			}
			finally
			{
				if (dataIsDirectory)
				{
					dataFile.Delete();
				}
			}
		}

		/// <summary>
		///     Encrypt a file with the specified public key files.
		/// </summary>
		private void InternalEncryptFile(FileInfo dataFile, FileInfo[] publicKeyFiles, FileInfo outputFile, bool asciiArmor,
			bool withIntegrityCheck, bool writePgpMarker)
		{
			PgpPublicKey[] publicKeys = ReadPublicKeysFromFiles(publicKeyFiles);
			// call the original method and pass the public keys
			InternalEncryptFile(dataFile, publicKeys, outputFile, asciiArmor, withIntegrityCheck, writePgpMarker);
		}

		/// <summary>
		///     Encrypt a file with the specified public keys.
		/// </summary>
		private void InternalEncryptFile(FileInfo dataFile, PgpPublicKey[] publicKeys, FileInfo outputFile, bool asciiArmor,
			bool withIntegrityCheck, bool writePgpMarker)
		{
			Stream outputFileStream = null;

			// The output file is created before the try block. When armour is requested, the
			// armour stream wraps the raw file stream.
			Stream packetOut = outputFile.Create();

			if (asciiArmor)
			{
				outputFileStream = packetOut;
				packetOut = new ArmoredOutputStream(outputFileStream);

				SetAsciiVersionHeader(packetOut);
			}

			try
			{
				var compressionSetting = ParseCompressionAlgorithm(Compression.ToString());
				var cypherSetting = ParseSymmetricAlgorithm(Cypher.ToString());


				// With one recipient, that key's own preferences override the configured
				// Compression and Cypher. With several recipients, the configured values are used.
				if (publicKeys.Length == 1)
				{
					compressionSetting = PreferredCompression(publicKeys[0]);
					cypherSetting = PreferredCypher(publicKeys[0]);
				}

				if (writePgpMarker)
				{
					// The marker is written in the clear, in front of the encrypted packet, which
					// is why it goes to packetOut and is flushed first.
					var bOut = new BcpgOutputStream(packetOut);
					writeMarker(bOut);
					bOut.Flush();
				}

				var encryptedDataGenerator = new PgpEncryptedDataGenerator(cypherSetting, withIntegrityCheck, new SecureRandom());

				// Each key adds its own session-key packet, so any one recipient can decrypt the
				// output.
				foreach (PgpPublicKey publicKey in publicKeys)
				{
					encryptedDataGenerator.AddMethod(publicKey);
				}
				// stream containing encrypted data
				using (Stream cryptedOut = encryptedDataGenerator.Open(packetOut, new byte[0x100000]))
				{
					var pgpLiteralDataGenerator = new PgpLiteralDataGenerator();

					using (Stream fileStream = dataFile.OpenRead())
					{
						Stream dataStream;
						// When no compression is used, the literal packet goes straight into the
						// encrypted stream, with no compressed layer.
						if (compressionSetting.Equals(CompressionAlgorithmTag.Uncompressed))
						{
							// stream in which we will write literal data and put in the compressed stream
							dataStream = pgpLiteralDataGenerator.Open(cryptedOut, GetContentType(),
								dataFile.Name, DateTime.UtcNow, new byte[0x100000]);

							BaseLib.PipeAll(fileStream, dataStream);

							// The literal stream must be closed before the compressed and
							// encrypted layers, so that each packet is finished from the inside
							// out.
							dataStream.Close();
						}
						else
						{
							var compressedDataGenerator = new PgpCompressedDataGenerator(compressionSetting);

							// stream containing the compressed data
							Stream compressedOut = compressedDataGenerator.Open(cryptedOut);

							dataStream = pgpLiteralDataGenerator.Open(compressedOut, GetContentType(), dataFile.Name,
								DateTime.UtcNow, new byte[0x100000]);
							BaseLib.PipeAll(fileStream, dataStream);

							dataStream.Close();

							// The compressed layer is closed after the literal data and before the
							// encrypted stream is disposed.
							compressedDataGenerator.Close();
						}
					}
				}
			}
			catch (PgpException e)
			{
				throw BaseLib.newPGPException(e);
			}
			finally
			{
				// The armour stream is closed before the file stream it wraps, so its trailer is
				// written before the file is closed.
				BaseLib.CloseAsciiStream(packetOut);
				BaseLib.CloseAsciiStream(outputFileStream);
			}
		}

		/// <summary>
		/// Exactly one key is read from each file, in the given order. Each file is closed even
		/// when reading its key fails.
		/// </summary>
		private PgpPublicKey[] ReadPublicKeysFromFiles(FileInfo[] publicKeyFiles)
		{
			IList publicKeysAsList = BaseLib.CreateArrayList();

			foreach (FileInfo publicKeyFile in publicKeyFiles)
			{
				Stream publicKeyStream = publicKeyFile.OpenRead();
				try
				{
					PgpPublicKey publicKey = ReadPublicKeyForEncryption(publicKeyStream);
					publicKeysAsList.Add(publicKey);
				}
				finally
				{
					publicKeyStream.Close();
				}
			}

			return BaseLib.ToArray<PgpPublicKey>(publicKeysAsList);
		}

		/// <summary>
		///     Encrypt a stream with the specified public key files.
		/// </summary>
		private void InternalEncryptStream(Stream dataStream, String fileName, FileInfo[] publicKeyFiles, Stream outputStream,
			bool asciiArmor, bool withIntegrityCheck, bool writePgpMarker)
		{
			// call the original method and pass the public keys
			PgpPublicKey[] publicKeys = ReadPublicKeysFromFiles(publicKeyFiles);
			InternalEncryptStream(dataStream, fileName, publicKeys, outputStream, asciiArmor, withIntegrityCheck, writePgpMarker);
		}

		/// <summary>
		/// The string is always armoured. The content is tagged as text and named "text.txt".
		/// </summary>
		private string InternalEncryptString(string stringToEncrypt, PgpPublicKeyRing[] publicKeys)
		{
			var retValue = new MemoryStream();

			try
			{
				using (var armoredOutputStream = new ArmoredOutputStream(retValue))
				{
					SetAsciiVersionHeader(armoredOutputStream);

					var withIntegrityCheck = false;
					var compressionSetting = ParseCompressionAlgorithm(Compression.ToString());
					var cypherSetting = ParseSymmetricAlgorithm(Cypher.ToString());

					if (publicKeys.Length == 1)
					{
						compressionSetting = PreferredCompression(publicKeys[0]);
						cypherSetting = PreferredCypher(publicKeys[0]);

						// for EC with GCM we need integrity check and CyphertextCheck for Session key
						if (publicKeys[0].GetPublicKey().Algorithm.Equals(PublicKeyAlgorithmTag.EC) ||
							publicKeys[0].GetPublicKey().Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa))
						{
							withIntegrityCheck = true;
						}
					}

					var encryptedDataGenerator = new PgpEncryptedDataGenerator(cypherSetting, withIntegrityCheck, new SecureRandom());
					foreach (PgpPublicKeyRing publicKey in publicKeys)
					{
						// Each ring gives up the one key that ReadPublicKeyForEncryption picks
						// from it.
						PgpPublicKey pk = ReadPublicKeyForEncryption(publicKey);
						encryptedDataGenerator.AddMethod(pk);
					}

					// stream containing encrypted data
					using (Stream cryptedOut = encryptedDataGenerator.Open(armoredOutputStream, new byte[0x100000]))
					{
						// The string is encoded as UTF-8, so non-ASCII characters survive inside
						// the literal packet.
						using (var inputStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt.ToCharArray())))
						{
							var compressedDataGenerator = new PgpCompressedDataGenerator(compressionSetting);

							var pgpLiteralDataGenerator = new PgpLiteralDataGenerator();

							if (compressionSetting.Equals(CompressionAlgorithmTag.Uncompressed))
							{
								// stream in which we will write literal data and put in the compressed stream
								using (Stream dataStream = pgpLiteralDataGenerator.Open(cryptedOut, PgpLiteralData.Text, "text.txt",
									DateTime.UtcNow, new byte[0x100000]))
								{
									BaseLib.PipeAll(inputStream, dataStream);
								}
							}
							else
							{
								// stream containing the compressed data
								Stream compressedOut = compressedDataGenerator.Open(cryptedOut);

								// stream in which we will write literal data and put in the compressed stream
								using (Stream dataStream = pgpLiteralDataGenerator.Open(compressedOut, PgpLiteralData.Text, "text.txt",
									DateTime.UtcNow, new byte[0x100000]))
								{
									BaseLib.PipeAll(inputStream, dataStream);
								}
							}

							compressedDataGenerator.Close();
						}
					}
				}
				// This read happens after the armour stream has been disposed, so the trailer is
				// already in retValue. The armoured text is pure ASCII.
				return BaseLib.AsciiGetString(retValue);
			}
			catch (PgpException e)
			{
				throw BaseLib.newPGPException(e);
			}
			finally
			{
				BaseLib.CloseAsciiStream(retValue);
			}
		}

		/// <summary>
		/// Same as the ring overload, except the keys are given directly and need no selection
		/// step.
		/// </summary>
		private string InternalEncryptString(string stringToEncrypt, PgpPublicKey[] publicKeys)
		{
			var retValue = new MemoryStream();

			try
			{
				using (var armoredOutputStream = new ArmoredOutputStream(retValue))
				{
					SetAsciiVersionHeader(armoredOutputStream);

					var withIntegrityCheck = false;
					var compressionSetting = ParseCompressionAlgorithm(Compression.ToString());
					var cypherSetting = ParseSymmetricAlgorithm(Cypher.ToString());

					if (publicKeys.Length == 1)
					{
						compressionSetting = PreferredCompression(publicKeys[0]);
						cypherSetting = PreferredCypher(publicKeys[0]);

						// for EC with GCM we need integrity check and CyphertextCheck for Session key
						if (publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.EC) ||
							publicKeys[0].Algorithm.Equals(PublicKeyAlgorithmTag.ECDsa))
						{
							withIntegrityCheck = true;
						}
					}

					var encryptedDataGenerator = new PgpEncryptedDataGenerator(cypherSetting, withIntegrityCheck, new SecureRandom());

					foreach (PgpPublicKey publicKey in publicKeys)
					{
						encryptedDataGenerator.AddMethod(publicKey);
					}

					// stream containing encrypted data
					using (Stream cryptedOut = encryptedDataGenerator.Open(armoredOutputStream, new byte[0x100000]))
					{
						using (var inputStream = new MemoryStream(Encoding.UTF8.GetBytes(stringToEncrypt.ToCharArray())))
						{
							var compressedDataGenerator = new PgpCompressedDataGenerator(compressionSetting);

							var pgpLiteralDataGenerator = new PgpLiteralDataGenerator();

							if (compressionSetting.Equals(CompressionAlgorithmTag.Uncompressed))
							{
								// stream in which we will write literal data and put in the compressed stream
								using (Stream dataStream = pgpLiteralDataGenerator.Open(cryptedOut, PgpLiteralData.Text, "text.txt",
									DateTime.UtcNow, new byte[0x100000]))
								{
									BaseLib.PipeAll(inputStream, dataStream);
								}
							}
							else
							{
								// stream containing the compressed data
								Stream compressedOut = compressedDataGenerator.Open(cryptedOut);

								// stream in which we will write literal data and put in the compressed stream
								using (Stream dataStream = pgpLiteralDataGenerator.Open(compressedOut, PgpLiteralData.Text, "text.txt",
									DateTime.UtcNow, new byte[0x100000]))
								{
									BaseLib.PipeAll(inputStream, dataStream);
								}
							}

							compressedDataGenerator.Close();
						}
					}
				}
				// As in the ring overload, the text is read only after the armour has been closed.
				return BaseLib.AsciiGetString(retValue);
			}
			catch (PgpException e)
			{
				throw BaseLib.newPGPException(e);
			}
			finally
			{
				BaseLib.CloseAsciiStream(retValue);
			}
		}
	}
}

/*
 * Signs and encrypts data with PGP by routing many overloads into one core routine,
 * InternalSignAndEncryptStream, or its V3 counterpart. The overloads accept strings, streams, file
 * paths, FileInfo objects, explicit key ring streams, or KeyStore lookups by user id or key id.
 * Each one turns its inputs into a data stream, a signing ring stream and one or more recipient
 * ring streams, picks an embedded name and a timestamp, and delegates. Calls with several input
 * files first pack them into a temporary tar archive and switch the shared ContentType to Binary
 * for the duration. Overloads that create the output file themselves delete it when the call
 * throws, then rethrow; the SignFile family signs only, through SignStream and SignStreamV3.
 */
namespace CalvoRia.Pgp {
	#region Import Directives
	
	using System;
	using System.Text;
	using System.IO;
	using System.Security.Cryptography;

	using Org.BouncyCastle.Bcpg;
	using Org.BouncyCastle.Bcpg.OpenPgp;
	using Org.BouncyCastle.Utilities.Date;
	using Org.BouncyCastle.Utilities.IO;
	using Org.BouncyCastle.Asn1.Ocsp;
	using Org.BouncyCastle.Bcpg.Sig;
	using Org.BouncyCastle.Security;
	using Org.BouncyCastle.Asn1;
	using Org.BouncyCastle.Asn1.Nist; 
		
	using CalvoRia.BC;
 
	#endregion

    /// <remarks>
    /// Simple PGP encryptor/decryptor.
    /// </remarks>
	public partial class PGPLib
	{

		/******* ENCRYPT - SIGN STREAMS - SEVERAL RECIPIENTS ***************/		

        #region ENCRYPT/SIGN STREAMS WITH MULTIPLE INPUT- OUTPUT OPTIONS (STRINGS, STREAMS, BYTE ARRAYS, FILES)

		#region Strings|KeyStore   

        public String SignAndEncryptString(String inputString, KeyStore keyStore, long privateSigningKeyId, String privateSigningKeyPassword, long publicEncryptionKeyId) {

            // The string overload has the integrity check off and the output armored, so the
            // encrypted result stays within text and can be handed back as a String instead of raw
            // packet bytes.
            const bool withIntegrityCheck = false;
            const bool armor = true;

            // The input is encoded as UTF-8 bytes, so an empty string gives an empty data stream,
            // and a null string throws from Encoding.GetBytes before any key ring is opened.
            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString))) {
                // The 1 MiB capacity only presizes the buffer, and MemoryStream grows past it when
                // the armored output is larger.
                using (MemoryStream outputStream = new MemoryStream(1048576)) {
					// The return below runs inside all four using blocks, so both ring streams
					// stay open until the result string has been built and are disposed
					// afterwards.
					using (Stream signingKeyStream = createPrivateRingStream(keyStore, privateSigningKeyId)) {
                        using (Stream encryptionKeyStream = createPublicRingStream(keyStore, publicEncryptionKeyId)) {
                            // The embedded literal name is fixed to "text.txt" and no additional
                            // password is passed. The one recipient is wrapped in a one-element
                            // array, and the timestamp is local time (DateTime.Now), while the
                            // stream and multi-file overloads use DateTime.UtcNow.
                            InternalSignAndEncryptStream(inputStream, "text.txt", signingKeyStream, privateSigningKeyPassword, String.Empty, new[] { encryptionKeyStream }, outputStream, DateTime.Now, armor, withIntegrityCheck);
							// The armored bytes gathered in outputStream become the returned
							// string through BaseLib.UTF8GetString.
							return BaseLib.UTF8GetString(outputStream);
                        }
					}
				}
			}
		}
		
		/// <summary>
		/// Looks the keys up by user id and goes through the V3 routine, which takes no
		/// integrity-check flag. Here the routine receives the recipient ring stream directly
		/// rather than inside an array.
		/// </summary>
		public String SignAndEncryptStringV3(String inputString, KeyStore keyStore, String privateSigningKeyUserId, String privateSigningKeyPassword, String publicEncryptionKeyUserId) {

            const bool armor = true;

            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString))) {
                using (MemoryStream outputStream = new MemoryStream(1048576)) {
					using (Stream signingKeyStream = createPrivateRingStream(keyStore, privateSigningKeyUserId)) {
                        using (Stream encryptionKeyStream = createPublicRingStream(keyStore, publicEncryptionKeyUserId)) {
                            InternalSignAndEncryptStreamV3(inputStream, "text.txt", signingKeyStream, privateSigningKeyPassword, String.Empty, encryptionKeyStream, outputStream, DateTime.Now, armor);
							return BaseLib.UTF8GetString(outputStream);
                        }
					}
				}
			}	
		} 	
		
		/// <summary>
		/// Key-id form of the V3 string overload; only the KeyStore lookup differs from the user-id
		/// version above.
		/// </summary>
		public String SignAndEncryptStringV3(String inputString, KeyStore keyStore, long privateSigningKeyId, String privateSigningKeyPassword, long publicEncryptionKeyId) {

            const bool armor = true;

            using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(inputString))) {
                using (MemoryStream outputStream = new MemoryStream(1048576)) {
					using (Stream signingKeyStream = createPrivateRingStream(keyStore, privateSigningKeyId)) {
                        using (Stream encryptionKeyStream = createPublicRingStream(keyStore, publicEncryptionKeyId)) {
                            InternalSignAndEncryptStreamV3(inputStream, "text.txt", signingKeyStream, privateSigningKeyPassword, String.Empty, encryptionKeyStream, outputStream, DateTime.Now, armor);
                            return BaseLib.UTF8GetString(outputStream);
                        }
					}
				}
			}
		} 	
		
		#endregion    
        
        // FILES STATIC ************************************************************************************************ 
		#region Static
		
		public void SignAndEncryptFiles(String[] inputFileNames, String privateKeyFileName, String password, String[] publicKeyFileNames,   
		                                String outputFileName, bool asciiArmor, bool withIntegrityCheck 
		                               ) {
       
            // One stream is opened per public key path, kept in the same order as the paths. The
            // finally block below hands these streams to BaseLib.CloseAsciiStream.
            var privateKeyFile = new FileInfo(privateKeyFileName);
            var publicKeysStreams = new Stream[publicKeyFileNames.Length];
		    for (var i = 0; i < publicKeyFileNames.Length; i++) {
                publicKeysStreams[i] = System.IO.File.OpenRead(publicKeyFileNames[i]);
            }
                                               
			var outputFile = new FileInfo(outputFileName);    
			
			var fileList = false;
			// With one input, that file is encrypted as it is. An empty array throws
			// IndexOutOfRangeException here, before the output file or any tar archive exists.
			FileInfo dataFileInfo = new FileInfo(inputFileNames[0]), tarFile = null;
			if (inputFileNames.Length > 1) {        	

                // wrap all the files in singe tar archive
                fileList = true;
                // The temporary archive is named after the output file. For example, an output of
                // reports/march.pgp gives march.tar in Path.GetTempPath(), and archive.tar.pgp
                // gives archive.tar.tar.
                var tarFileName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");
                tarFile = new FileInfo(tarFileName);
                // Each input path becomes one tar entry built from its FileInfo. The writer is
                // closed before the archive is reopened for reading below, so all entries are
                // written by then.
                var tarWriter = new CalvoRia.Tar.TarWriter(tarFile.Create());
                foreach (var file in inputFileNames) {
                    tarWriter.writeFileEntry(new CalvoRia.Tar.TarEntry(new FileInfo(file)));
                }
                tarWriter.close();
                // From here on, the archive stands in for the inputs, and its name (march.tar in
                // the example above) becomes the embedded file name.
                dataFileInfo = tarFile;
            }
                                       
            var cleanUp = false;
			// ContentType is instance state that the core routine reads. It is saved here so the
			// finally block can put it back whether the call succeeds or throws.
			var originalContentType = ContentType;
			try {

				if (fileList) {
					// A tar archive holds binary data, so Binary is forced only when the inputs
					// were packed; a single input keeps whatever ContentType the caller set.
					ContentType = ContentDataType.Binary;
				}
				using (var dataStream = dataFileInfo.OpenRead()) {  
					using (var privateKeyStream = privateKeyFile.OpenRead()) {
						using (var outputStream = System.IO.File.Create(outputFileName)) {
                            // The fileList flag is passed on and is true only when a tar archive
                            // was built, and the timestamp is UTC now.
                            InternalSignAndEncryptStream(dataStream, dataFileInfo.Name, privateKeyStream, password, String.Empty, 
							                             publicKeysStreams, outputStream, DateTime.UtcNow, asciiArmor,  withIntegrityCheck, fileList
							                            );
						}
					}
				}
			} catch(Exception ex) {
			    // Deletion waits for the finally block. By then the using blocks have already
			    // closed the output stream, so the partly written file can be removed.
			    cleanUp = true;
			    throw ex;		    
			} finally {
				ContentType = originalContentType;
				if (tarFile != null) {
					// The temporary archive is removed whether the call succeeded or failed.
					tarFile.Delete();
				}
				if (cleanUp) {
				    // File.Delete raises no error when the output was never created, so a failure
				    // before File.Create ends without a second exception.
				    System.IO.File.Delete(outputFile.FullName);
				}

                // CLOSE STREAMS
                foreach (var publicKeysStream in publicKeysStreams) {
                    // Each key stream in the array goes to BaseLib.CloseAsciiStream once the try
                    // block ends, whether it finished or threw.
                    BaseLib.CloseAsciiStream(publicKeysStream);
                }
			}
		}		
			
		#endregion

		#region KeyStore
        /// <summary>
        /// Key-store form of the multi-file method. The signing ring comes from one user id, and
        /// one recipient ring comes from each listed user id, in array order. After that, packing,
        /// the ContentType switch and cleanup follow the file-path overload.
        /// </summary>
        public void SignAndEncryptFiles(string[] inputFileNames, KeyStore keyStore, string signingPrivateKeyUserId, string signingPrivateKeyPassword, string[] encryptionPublicKeysUserIds, string outputFileName, bool asciiArmor, bool withIntegrityCheck) {

            // The ring streams are resolved before the try block, so a failed lookup throws before
            // the archive or the output file is created.
            var privateKeyStream = createPrivateRingStream(keyStore, signingPrivateKeyUserId);
            var publicKeysStreams = new Stream[encryptionPublicKeysUserIds.Length];
            for (var i = 0; i < encryptionPublicKeysUserIds.Length; i++) {
                publicKeysStreams[i] = createPublicRingStream(keyStore, encryptionPublicKeysUserIds[i]);
            }

            var outputFile = new FileInfo(outputFileName);

            var fileList = false;
            FileInfo dataFileInfo = new FileInfo(inputFileNames[0]), tarFile = null;
            if (inputFileNames.Length > 1) {
                // wrap all the files in singe tar archive
                fileList = true;
                var tarFileName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");
                tarFile = new FileInfo(tarFileName);
                var tarWriter = new CalvoRia.Tar.TarWriter(tarFile.Create());
                foreach (var file in inputFileNames) {
                    tarWriter.writeFileEntry(new CalvoRia.Tar.TarEntry(new FileInfo(file)));
                }
                tarWriter.close();
                dataFileInfo = tarFile;
            }

            var cleanUp = false;
            var originalContentType = ContentType;
            try {

                if (fileList) {
                    ContentType = ContentDataType.Binary;
                }
                using (var dataStream = dataFileInfo.OpenRead()) {
                    // The using statement takes over the private ring stream created at the top,
                    // disposing it when the core routine returns or throws.
                    using (privateKeyStream) {
                        using (var outputStream = System.IO.File.Create(outputFileName)) {
                            InternalSignAndEncryptStream(dataStream, dataFileInfo.Name, privateKeyStream, signingPrivateKeyPassword, String.Empty,
                                                         publicKeysStreams, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, fileList
                            );
                        }
                    }
                }
            } catch (Exception ex) {
                cleanUp = true;
                throw ex;
            } finally {
                ContentType = originalContentType;
                if (tarFile != null) {
                    tarFile.Delete();
                }
                if (cleanUp) {
                    System.IO.File.Delete(outputFile.FullName);
                }
            }
        }        
        
		/// <summary>
		/// Same flow as the user-id form, with the signing key and the recipients chosen by key id.
		/// </summary>
		public void SignAndEncryptFiles(String[] inputFileNames, KeyStore keyStore, long signingPrivateKeyId, String signingPrivateKeyPassword, 
		                                long[] encryptionPublicKeysIds, String outputFileName, bool asciiArmor, bool withIntegrityCheck 
		                               ) {

            var privateKeyStream = createPrivateRingStream(keyStore, signingPrivateKeyId);
            var publicKeysStreams = new Stream[encryptionPublicKeysIds.Length];
		    for (var i = 0; i < encryptionPublicKeysIds.Length; i++) {
                publicKeysStreams[i] = createPublicRingStream(keyStore, encryptionPublicKeysIds[i]);
            }
                
			var outputFile = new FileInfo(outputFileName);    
			
			var fileList = false;
			// As in the other multi-file overloads, an empty input array throws here, after the
			// rings have been resolved but before any file is written.
			FileInfo dataFileInfo = new FileInfo(inputFileNames[0]), tarFile = null;
			if (inputFileNames.Length > 1) {        	
                // wrap all the files in singe tar archive
                fileList = true;
                var tarFileName = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(outputFile.Name) + ".tar");
                tarFile = new FileInfo(tarFileName);
                var tarWriter = new CalvoRia.Tar.TarWriter(tarFile.Create());
                foreach (var file in inputFileNames) {
                    tarWriter.writeFileEntry(new CalvoRia.Tar.TarEntry(new FileInfo(file)));
                }
                tarWriter.close();
                dataFileInfo = tarFile;
			}
			
            var cleanUp = false;
			var originalContentType = ContentType;
			try {
				if (fileList) {
					ContentType = ContentDataType.Binary;
				}
				using (var dataStream = dataFileInfo.OpenRead()) {  
					using (privateKeyStream) {
						using (var outputStream = System.IO.File.Create(outputFileName)) {
                            InternalSignAndEncryptStream(dataStream, dataFileInfo.Name, privateKeyStream, signingPrivateKeyPassword, String.Empty, 
							                             publicKeysStreams, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck, fileList
							                            );
						}
					}
				}
					
			} catch(Exception ex) {
			    cleanUp = true;
			    throw ex;		    
			} finally {
				ContentType = originalContentType;
				if (tarFile != null) {
					tarFile.Delete();
				}
				if (cleanUp) {
				    System.IO.File.Delete(outputFile.FullName);
				}
			}
		}		

		#endregion
		
		#region ENCRYPT/SIGN FILES WITH MULTIPLE INPUT- OUTPUT OPTIONS
        
        // BCPGInputStream|BCPGOutputStream

		#region Static

        public void SignAndEncryptFile(String inputFileName,
                                       String privateKeyFileName,
                                       String password,
                                       String publicKeyFileName,
                                       String outputFileName,
                                       Boolean asciiArmor, Boolean withIntegrityCheck) {
            try {
                var inputFile = new FileInfo(inputFileName);
                using (Stream privateKeyStream = System.IO.File.OpenRead(privateKeyFileName)) {
                    using (Stream publicKeyStream = System.IO.File.OpenRead(publicKeyFileName)) {
                        using (Stream outputStream = System.IO.File.Create(outputFileName)) {
                            // Only the file-name part of inputFileName is embedded. For example,
                            // C:\data\a.csv is labeled a.csv, and the stream-based overload below
                            // reads the data from the full path.
                            SignAndEncryptFile(inputFileName, inputFile.Name, privateKeyStream, password, publicKeyStream, outputStream, asciiArmor, withIntegrityCheck);
						}
					}
				}
			} catch(Exception er) {
				// The output stream has already been closed by its using block when this runs, so
				// the file can be deleted before the exception is rethrown.
				System.IO.File.Delete(outputFileName);
				throw er;
			}
		} 		

        public void SignAndEncryptFileV3(String inputFileName, String privateKeyFileName, String password, String publicKeyFileName, String outputFileName,  Boolean asciiArmor) {
			// inputFile holds the private key file here, and the privateKeyStream below is opened
			// from it.
			var inputFile = new FileInfo(privateKeyFileName);
			var publicKeyFile = new FileInfo(publicKeyFileName);
			var outputFile = new FileInfo(outputFileName);
            var cleanUp = false;
            try {
                using (Stream privateKeyStream = inputFile.OpenRead()) {
                    using (Stream publicKeyStream = publicKeyFile.OpenRead()) {
                        using (Stream outputStream = outputFile.Create()) {
                            // inputFileName is passed both as the path to read and as the embedded
                            // name. The label is therefore the path as given, not just the file
                            // name as in SignAndEncryptFile.
                            SignAndEncryptFileV3(inputFileName, inputFileName, privateKeyStream, password, publicKeyStream, outputStream, asciiArmor);
						}
					}
				}
			} catch(Exception ex) {
			    cleanUp = true;
			    throw ex;
			} finally {
				if (cleanUp) {
				    System.IO.File.Delete(outputFile.FullName);
				}
			}
		}		

		/// <summary>
		/// Of the overloads here, this is the only one that hands a caller-supplied additional
		/// password to the core routine, alongside the single recipient key.
		/// </summary>
		public void SignAndEncryptFilePBE(String inputFileName,
		                                String privateKeyFileName,
		                                String privateKeyPassword,
		                                String publicKeyFileName,
		                                String additionalDecryptionPassword,
		                                String outputFileName, Boolean armor, Boolean withIntegrityCheck) {

			var inputFile = new FileInfo(inputFileName);
			var privateKeyFile = new FileInfo(privateKeyFileName);
			var publicKeyFile = new FileInfo(publicKeyFileName);
			var outputFile = new FileInfo(outputFileName);

			var cleanUp = false;
			try {
			    using (var dataStream = inputFile.OpenRead()) {
			        using (var privateKeyStream = privateKeyFile.OpenRead()) {
			            using (var publicKeyStream = publicKeyFile.OpenRead()) {
			                using (var outputStream = outputFile.Create()) {
			                    // The embedded name is inputFileName exactly as passed,
			                    // directories included, and the timestamp is the input's last
			                    // write time.
			                    InternalSignAndEncryptStream(dataStream, inputFileName, privateKeyStream, privateKeyPassword, additionalDecryptionPassword, new[] { publicKeyStream }, outputStream, inputFile.LastWriteTime, armor, withIntegrityCheck);
			                }
			            }
			        }
			    }
			} catch (Exception er) {
			    cleanUp = true;
			    throw er;
			} finally {
				if (cleanUp) {
				    System.IO.File.Delete(outputFile.FullName);
				}
			}
		}		
		#endregion
		#endregion   
		
		#region STREAMS
		#region Strings|KeyStore 
		/// <summary>
		/// Base stream overload: this method disposes none of the streams it is given. The single
		/// recipient becomes a one-element array, there is no additional password, and the
		/// timestamp is UTC now.
		/// </summary>
		public void SignAndEncryptStream(Stream dataStream, String internalFileNameLabel,                                    
		                                 Stream privateKeyStream, String privateKeyPassword, 
		                                 Stream publicKeyStream, 
		                                 Stream outputStream, bool asciiArmor, bool withIntegrityCheck) {
			InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, String.Empty, new[] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
		}
		
		/// <summary>
		/// Resolves the signing and recipient rings from the KeyStore by user id, then forwards to
		/// the stream overload above.
		/// </summary>
		public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, 
		                                 KeyStore keyStore, String signingPrivateKeyUserId, String signingPrivateKeyPassword, 
		                                 String encryptionPublicKeyUserIds,
		                                 Stream outputStream, bool asciiArmor, bool withIntegrityCheck) {
			var signingKeyStream = createPrivateRingStream(keyStore, signingPrivateKeyUserId);
			var encryptionKeyStream = createPublicRingStream(keyStore, encryptionPublicKeyUserIds);
			SignAndEncryptStream(dataStream, internalFileNameLabel, signingKeyStream, signingPrivateKeyPassword, encryptionKeyStream, outputStream, asciiArmor, withIntegrityCheck);
		}
		
		/// <summary>
		/// Several recipients by user id: one ring stream is created per id, in order, then
		/// everything goes straight to the core routine.
		/// </summary>
		public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, 
		                                 KeyStore keyStore, String signingPrivateKeyUserId, String signingPrivateKeyPassword, 
		                                 String[] encryptionPublicKeysUserIds,
		                                 Stream outputStream, bool asciiArmor, bool withIntegrityCheck) {
			var signingKeyStream = createPrivateRingStream(keyStore, signingPrivateKeyUserId);
			var encryptionKeysStreams = new Stream[encryptionPublicKeysUserIds.Length];
			for (var i = 0; i < encryptionPublicKeysUserIds.Length; i++) {
				encryptionKeysStreams[i] = createPublicRingStream(keyStore, encryptionPublicKeysUserIds[i]);
			}
			InternalSignAndEncryptStream(dataStream, internalFileNameLabel, signingKeyStream, signingPrivateKeyPassword, String.Empty, encryptionKeysStreams, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
		}
		
		/// <summary>
		/// Key-id counterpart of the single-recipient user-id overload, forwarding to the same
		/// stream overload.
		/// </summary>
		public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, long privateSigningKeyId, String privateKeyPassword, long publicEncryptionKeyId, 
		                                 Stream outputStream, bool asciiArmor, bool withIntegrityCheck) {
			var signingKeyStream = createPrivateRingStream(keyStore, privateSigningKeyId);
			var encryptionKeyStream = createPublicRingStream(keyStore, publicEncryptionKeyId);
			SignAndEncryptStream(dataStream, internalFileNameLabel, signingKeyStream, privateKeyPassword, encryptionKeyStream, outputStream, asciiArmor, withIntegrityCheck);
		}
		
		/// <summary>
		/// Several recipients by key id. An empty id array gives an empty recipient array, which is
		/// passed on unchanged.
		/// </summary>
		public void SignAndEncryptStream(Stream dataStream, string internalFileNameLabel, 
		                                 KeyStore keyStore, long signingKeyId, String signingKeyPassword, long[] encryptionKeysIds,
		                                 Stream outputStream, bool asciiArmor, bool withIntegrityCheck) {
			var signingKeyStream = createPrivateRingStream(keyStore, signingKeyId);
			var encryptionKeysStreams = new Stream[encryptionKeysIds.Length];
			for (var i = 0; i < encryptionKeysIds.Length; i++) {
				encryptionKeysStreams[i] = createPublicRingStream(keyStore, encryptionKeysIds[i]);
			}
			InternalSignAndEncryptStream(dataStream, internalFileNameLabel, signingKeyStream, signingKeyPassword, String.Empty, encryptionKeysStreams, outputStream, DateTime.UtcNow, asciiArmor, withIntegrityCheck);
		}

		/// <summary>
		/// V3 base overload: same parameters as SignAndEncryptStream minus the integrity-check
		/// flag, with the recipient wrapped in a one-element array.
		/// </summary>
		public void SignAndEncryptStreamV3(Stream dataStream, String internalFileNameLabel,
		                                 Stream privateKeyStream, String privateKeyPassword, 
		                                 Stream publicKeyStream, 
		                                 Stream outputStream, bool asciiArmor) {
			InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, String.Empty, new[] { publicKeyStream }, outputStream, DateTime.UtcNow, asciiArmor);
		}
		
		/// <summary>
		/// User-id lookup for the V3 single-recipient path, forwarding to the V3 base overload
		/// above.
		/// </summary>
		public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, 
		                                 KeyStore keyStore, String signingPrivateKeyUserId, String signingPrivateKeyPassword, 
		                                 String encryptionPublicKeyUserIds,
		                                 Stream outputStream, bool asciiArmor) {
			var signingKeyStream = createPrivateRingStream(keyStore, signingPrivateKeyUserId);
			var encryptionKeyStream = createPublicRingStream(keyStore, encryptionPublicKeyUserIds);
			SignAndEncryptStreamV3(dataStream, internalFileNameLabel, signingKeyStream, signingPrivateKeyPassword, encryptionKeyStream, outputStream, asciiArmor);
		}
		
		/// <summary>
		/// Several user-id recipients for V3, calling the V3 core routine directly with UTC now.
		/// </summary>
		public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, 
		                                 KeyStore keyStore, String signingPrivateKeyUserId, String signingPrivateKeyPassword, 
		                                 String[] encryptionPublicKeysUserIds,
		                                 Stream outputStream, bool asciiArmor) {
			var signingKeyStream = createPrivateRingStream(keyStore, signingPrivateKeyUserId);
			var encryptionKeysStreams = new Stream[encryptionPublicKeysUserIds.Length];
			for (var i = 0; i < encryptionPublicKeysUserIds.Length; i++) {
				encryptionKeysStreams[i] = createPublicRingStream(keyStore, encryptionPublicKeysUserIds[i]);
			}
			InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, signingKeyStream, signingPrivateKeyPassword, String.Empty, encryptionKeysStreams, outputStream, DateTime.UtcNow, asciiArmor);
		}
		
		/// <summary>
		/// Key-id lookup for the V3 single-recipient path.
		/// </summary>
		public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, KeyStore keyStore, long privateSigningKeyId, String privateKeyPassword, long publicEncryptionKeyId, 
		                                 Stream outputStream, bool asciiArmor) {
			var signingKeyStream = createPrivateRingStream(keyStore, privateSigningKeyId);
			var encryptionKeyStream = createPublicRingStream(keyStore, publicEncryptionKeyId);
			SignAndEncryptStreamV3(dataStream, internalFileNameLabel, signingKeyStream, privateKeyPassword, encryptionKeyStream, outputStream, asciiArmor);
		}
		
		/// <summary>
		/// Several key-id recipients for V3, one ring stream per id in array order.
		/// </summary>
		public void SignAndEncryptStreamV3(Stream dataStream, string internalFileNameLabel, 
		                                 KeyStore keyStore, long signingKeyId, String signingKeyPassword, long[] encryptionKeysIds,
		                                 Stream outputStream, bool asciiArmor) {
			var signingKeyStream = createPrivateRingStream(keyStore, signingKeyId);
			var encryptionKeysStreams = new Stream[encryptionKeysIds.Length];
			for (var i = 0; i < encryptionKeysIds.Length; i++) {
				encryptionKeysStreams[i] = createPublicRingStream(keyStore, encryptionKeysIds[i]);
			}
			InternalSignAndEncryptStreamV3(dataStream, internalFileNameLabel, signingKeyStream, signingKeyPassword, String.Empty, encryptionKeysStreams, outputStream, DateTime.UtcNow, asciiArmor);
		}

		#endregion
		#endregion
		
		#region FILES BCPGInputStream|BCPGOutputStream
		#region Streams (VARIOUS RECIPIENTS RINGS STREAMS)

		/// <summary>
		/// Reads actualFileName but embeds internalFileNameLabel, so the stored name can differ
		/// from the path on disk.
		/// </summary>
		public void SignAndEncryptFile(String actualFileName, string internalFileNameLabel, 
		                                   Stream privateKeyStream, String privateKeyPassword, 
		                                   Stream publicKeyStream,
		                                   Stream outputStream, Boolean armor, Boolean withIntegrityCheck )  {
       
            using (Stream dataStream = System.IO.File.OpenRead(actualFileName)) {
                // The timestamp is the file's last access time, read through
                // File.GetLastAccessTime, and the caller keeps ownership of the key and output
                // streams.
                InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, String.Empty, new[] { publicKeyStream }, outputStream, System.IO.File.GetLastAccessTime(actualFileName), armor, withIntegrityCheck);
			}
		}		

		/// <summary>
		/// Several-recipient form of the overload above; FileInfo.LastAccessTime supplies the same
		/// kind of timestamp.
		/// </summary>
		public void SignAndEncryptFile(String actualFileName, string internalFileNameLabel, 
		                                   Stream privateKeyStream, String privateKeyPassword, 
		                                   Stream[] publicKeysStreams,
		                                   Stream outputStream, Boolean asciiArmor, Boolean withIntegrityCheck )  {
            var inputFile = new FileInfo(actualFileName);
            using (var dataStream = inputFile.OpenRead()) {
                InternalSignAndEncryptStream(dataStream, internalFileNameLabel, privateKeyStream, privateKeyPassword, String.Empty, publicKeysStreams, outputStream, inputFile.LastAccessTime, asciiArmor, withIntegrityCheck);
			}
		}		
		

		/// <summary>
		/// V3 file overload: the single recipient stream goes to the V3 core routine unwrapped,
		/// with embeddedFileName as the stored name and the last access time as the timestamp.
		/// </summary>
		public void SignAndEncryptFileV3(String actualFileName, String embeddedFileName,
		                                   Stream privateKeyStream, String privateKeyPassword, 
		                                   Stream publicKeyStream,
		                                   Stream outputStream, Boolean asciiArmor)  {
            var inputFile = new FileInfo(actualFileName);
            using (var dataStream = inputFile.OpenRead()) {
                InternalSignAndEncryptStreamV3(dataStream, embeddedFileName, privateKeyStream, privateKeyPassword, String.Empty, publicKeyStream, outputStream, inputFile.LastAccessTime, asciiArmor);
            }
        }		
		#endregion
		
		#region KeyStore (VARIOUS RECIPIENTS RINGS STREAMS)
		#region SignAndEncryptFile
		/// <summary>
		/// Resolves both rings by user id, creates the output file and delegates to the
		/// stream-based SignAndEncryptFile. inputFileName doubles as the embedded name, so a path
		/// such as data/in.txt is stored with its directory part.
		/// </summary>
		public void SignAndEncryptFile(String inputFileName,
		                               KeyStore keyStore, String signingKeyUserId, String signingKeyPassword, String encryptionKeyUserId,  
		                               String outputFileName, Boolean armor, Boolean withIntegrityCheck  )  {
		    var outputFile = new FileInfo(outputFileName);
		 	// The rings are resolved before the try block, so a failed lookup throws before any
		 	// output file exists and nothing needs deleting.
		 	var privateKeyStream = createPrivateRingStream(keyStore, signingKeyUserId);
			var encryptionKeyStream = createPublicRingStream(keyStore, encryptionKeyUserId);
			var cleanUp = false;
			try {
				// The output is created inside the try block, so any failure from here on leads to
				// its deletion in finally.
				using (var outputStream = outputFile.Create()) {
					SignAndEncryptFile(inputFileName, inputFileName,
					                   privateKeyStream, signingKeyPassword, encryptionKeyStream, 
					                   outputStream, armor, withIntegrityCheck
					                  );
				}
			} catch(Exception er) {
			    cleanUp = true;
			    throw er;
			} finally {
				if (cleanUp) {
				    System.IO.File.Delete(outputFile.FullName);
				}
			}
		}		
		
		/// <summary>
		/// Several recipients by user id, one ring per id in order; otherwise the same as the
		/// single-recipient overload above.
		/// </summary>
		public void SignAndEncryptFile(String inputFileName,
		                               KeyStore keyStore, String signingKeyUserId, String signingKeyPassword, String[] encryptionKeysUserIds,  
		                               String outputFileName, Boolean armor, Boolean withIntegrityCheck  )  {
		    var outputFile = new FileInfo(outputFileName);
		 	var privateKeyStream = createPrivateRingStream(keyStore, signingKeyUserId);
			var encryptionKeysStreams = new Stream[encryptionKeysUserIds.Length];
			for (var i = 0; i < encryptionKeysUserIds.Length; i++) {
				encryptionKeysStreams[i] = createPublicRingStream(keyStore, encryptionKeysUserIds[i]);
			}
			var cleanUp = false;
			try {
				using (var outputStream = outputFile.Create()) {
					SignAndEncryptFile(inputFileName, inputFileName,
					                   privateKeyStream, signingKeyPassword, encryptionKeysStreams, 
					                   outputStream, armor, withIntegrityCheck
					                  );
				}
			} catch(Exception er) {
			    cleanUp = true;
			    throw er;
			} finally {
				if (cleanUp) {
				    System.IO.File.Delete(outputFile.FullName);
				}
			}
		}		

		/// <summary>
		/// Single recipient selected by key id, with the same create, delegate and
		/// delete-on-failure pattern.
		/// </summary>
		public void SignAndEncryptFile(String inputFileName,
		                               KeyStore keyStore, long signingKeyId, String signingKeyPassword, long encryptionKeyId,  
		                               String outputFileName, Boolean armor, Boolean withIntegrityCheck )  {
		    var outputFile = new FileInfo(outputFileName);
		 	var privateKeyStream = createPrivateRingStream(keyStore, signingKeyId);
			var encryptionKeyStream = createPublicRingStream(keyStore, encryptionKeyId);
			var cleanUp = false;
			try {
				using (var outputStream = outputFile.Create()) {
					SignAndEncryptFile(inputFileName, inputFileName,
					                   privateKeyStream, signingKeyPassword, encryptionKeyStream, 
					                   outputStream, armor, withIntegrityCheck
					                  );
				}
			} catch(Exception er) {
			    cleanUp = true;
			    throw er;
			} finally {
				if (cleanUp) {
				    System.IO.File.Delete(outputFile.FullName);
				}
			}
		}		

        /// <summary>
        /// Several recipients selected by key id, forwarding to the Stream[] form of
        /// SignAndEncryptFile.
        /// </summary>
        public void SignAndEncryptFile(String inputFileName, KeyStore keyStore, long signingKeyId, String signingKeyPassword,
                                       long[] encryptionKeysIds,
                                       String outputFileName,
                                       Boolean asciiArmor,
                                       Boolean withIntegrityCheck) {
            var outputFile = new FileInfo(outputFileName);
		 	var privateKeyStream = createPrivateRingStream(keyStore, signingKeyId);
			var encryptionKeysStreams = new Stream[encryptionKeysIds.Length];
			for (var i = 0; i < encryptionKeysIds.Length; i++) {
				encryptionKeysStreams[i] = createPublicRingStream(keyStore, encryptionKeysIds[i]);
			}
			var cleanUp = false;
			try {
				using (var outputStream = outputFile.Create()) {
					SignAndEncryptFile(inputFileName, inputFileName,
					                   privateKeyStream, signingKeyPassword, encryptionKeysStreams, 
					                   outputStream, asciiArmor, withIntegrityCheck
					                  );
				}
			} catch(Exception er) {
			    cleanUp = true;
			    throw er;
			} finally {
				if (cleanUp) {
				    System.IO.File.Delete(outputFile.FullName);
				}
			}
		}		

		/// <summary>
		/// V3 file overload by user id. It has no integrity-check flag, and the input path again
		/// serves as the embedded name.
		/// </summary>
		public void SignAndEncryptFileV3(String inputFileName,
		                               KeyStore keyStore, String signingKeyUserId, String signingKeyPassword, String encryptionKeyUserId,  
		                               String outputFileName, Boolean armor  )  {
		    var outputFile = new FileInfo(outputFileName);
		 	var privateKeyStream = createPrivateRingStream(keyStore, signingKeyUserId);
			var encryptionKeyStream = createPublicRingStream(keyStore, encryptionKeyUserId);
			var cleanUp = false;
			try {
				using (var outputStream = outputFile.Create()) {
					SignAndEncryptFileV3(inputFileName, inputFileName,
					                   privateKeyStream, signingKeyPassword, encryptionKeyStream, 
					                   outputStream, armor
					                  );
				}
			} catch(Exception er) {
			    cleanUp = true;
			    throw er;
			} finally {
				if (cleanUp) {
				    System.IO.File.Delete(outputFile.FullName);
				}
			}
		}		
		
		/// <summary>
		/// V3 file overload by key id, mirroring the user-id version above.
		/// </summary>
		public void SignAndEncryptFileV3(String inputFileName,
		                               KeyStore keyStore, long signingKeyId, String signingKeyPassword, long encryptionKeyId,  
		                               String outputFileName, Boolean armor  )  {
		    var outputFile = new FileInfo(outputFileName);
		 	var privateKeyStream = createPrivateRingStream(keyStore, signingKeyId);
			var encryptionKeyStream = createPublicRingStream(keyStore, encryptionKeyId);
			var cleanUp = false;
			try {
				using (var outputStream = outputFile.Create()) {
					SignAndEncryptFileV3(inputFileName, inputFileName,
					                   privateKeyStream, signingKeyPassword, encryptionKeyStream, 
					                   outputStream, armor
					                  );
				}
			} catch(Exception er) {
			    cleanUp = true;
			    throw er;
			} finally {
				if (cleanUp) {
				    System.IO.File.Delete(outputFile.FullName);
				}
			}
		}		
		#endregion
		#endregion
        #endregion

		#endregion 
        
        /******** SIGN FILES / VERIFY **********/
        // Streams - F|S
        #region SIGN FILES WITH MULTIPLE INPUT- OUTPUT OPTIONS
        // (File, FileName, Stream, BufferArray)
        
        #region Static

        public void SignFile(String fileName, String privateKeyFileName, String privateKeyPassword, String signedFileName, Boolean asciiArmor) {
			// Signs without encrypting: SignStream receives the data, only the file-name part of
			// fileName as its label, the private key and the output.
			try {
				using (Stream dataStream = System.IO.File.OpenRead(fileName)) {
					using (Stream privateKeyStream = System.IO.File.OpenRead(privateKeyFileName)) {
						using (Stream outputStream = System.IO.File.Create(signedFileName)) {
                            SignStream(dataStream, new FileInfo(fileName).Name, privateKeyStream, privateKeyPassword, outputStream, asciiArmor);
						}
					}
				}
			} catch(Exception er) {
				// File.Delete raises nothing when the signed file was never created, so a failure
				// while opening the inputs still rethrows the original exception.
				System.IO.File.Delete(signedFileName);
				throw er;
			}
		} 
		
        /// <summary>
        /// Same as SignFile, but the signature goes through SignStreamV3.
        /// </summary>
        public void SignFileV3(String fileName, String privateKeyFileName, String privateKeyPassword, String signedFileName, Boolean asciiArmor) {
			try {
				using (Stream dataStream = System.IO.File.OpenRead(fileName)) {
					using (Stream privateKeyStream = System.IO.File.OpenRead(privateKeyFileName)) {
						using (Stream outputStream = System.IO.File.Create(signedFileName)) {
                            SignStreamV3(dataStream, new FileInfo(fileName).Name, privateKeyStream, privateKeyPassword, outputStream, asciiArmor);
						}
					}
				}
			} catch(Exception er) {
				System.IO.File.Delete(signedFileName);
				throw er;
			}
		} 
        #endregion
		// FileInfo
		#region FILES BCPGInputStream|BCPGOutputStream
        public void SignFile(FileInfo dataFile, FileInfo privateKeyFile, String privateKeyPassword, FileInfo signedFile, Boolean asciiArmor) {
			// The arguments are checked before anything is opened, so a null argument neither
			// creates nor deletes a file.
			if (dataFile == null) {
				throw new ArgumentNullException("dataFile");
			} 
			if (privateKeyFile == null) {
				throw new ArgumentNullException("privateKeyFile");
			} 
			if (signedFile == null) {
				throw new ArgumentNullException("signedFile");
			}
			try {
			    // The output is created before the data file is opened. If the data file is
			    // missing, the signed file already exists at that point, and the catch deletes it.
			    using (var privateKeyStream = privateKeyFile.OpenRead()) {
			        using (var outputStream = signedFile.Create()) {
			            using (var dataStream = dataFile.OpenRead()) {
			                SignStream(dataStream, dataFile.Name, privateKeyStream, privateKeyPassword, outputStream, asciiArmor);
			            }
			        }
			    }
			} catch(Exception er) {
				System.IO.File.Delete(signedFile.FullName);
				throw er;
			}
		}		
		
        /// <summary>
        /// Same open order and delete-on-failure as the SignFile(FileInfo) overload, but without
        /// its null checks, and the signature goes through SignStreamV3.
        /// </summary>
        public void SignFileV3(FileInfo dataFile, FileInfo privateKeyFile, String privateKeyPassword, FileInfo signedFile, Boolean asciiArmor) {
			try {
			    using (var privateKeyStream = privateKeyFile.OpenRead()) {
			        using (var outputStream = signedFile.Create()) {
			            using (var dataStream = dataFile.OpenRead()) {
			                SignStreamV3(dataStream, dataFile.Name, privateKeyStream, privateKeyPassword, outputStream, asciiArmor);
			            }
			        }
			    }
			} catch(Exception er) {
				System.IO.File.Delete(signedFile.FullName);
				throw er;
			}
		}		
		#endregion
        #endregion

	}
}

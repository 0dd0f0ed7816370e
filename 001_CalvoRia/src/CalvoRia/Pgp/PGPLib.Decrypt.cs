using System;
using System.Security.Cryptography;
using System.IO;
using System.Resources;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using CalvoRia.Pgp.KeyPair;
using CalvoRia.Pgp.Helpers;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.BC;
using Org.BouncyCastle.Bcpg.Sig;
using C1.C1Zip;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Pkix;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Utilities.Collections;
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CalvoRia.Pgp;

namespace CalvoRia.Pgp
{        
    /// <summary>
    /// Encrypt, decrypt, sign, verify data using byte arrays, streams, files or strings. All following methods allow you to choose asymmetric encryption
    /// and asymmetric signing algorithms if you use the appropriate key per method, otherwise a default one will be used 'ELGAMAL_GENERAL' and 'RSA_GENERAL'.
    /// </summary>
    public partial class PGPLib
    {
        #region Decrypt and Verify

        /// <summary>
        /// Decrypts a password-encrypted file into outputFileName and checks the signature against
        /// the public key in publicKeyFile. Returns true only when a signature was found and
        /// verified.
        /// </summary>
        public bool DecryptAndVerifyFilePBE(string encryptedFileName,
                                            string decryptionPassword,
                                            string publicKeyFile,
                                            string outputFileName)
        {
            //create a file stream to be decrypted
            try
            {

                // The input is opened before the output file is created, so a missing input file
                // throws before an empty output file is left behind. The catch blocks below only
                // handle PGP and signature errors, so an I/O failure here or in File.Create is not
                // cleaned up.
                using (Stream inputStream = File.OpenRead(encryptedFileName))
                {
                    //get the Pgp InputStream - its DECODED STREAM not an object itself
                    using (Stream pgpIn = PgpUtilities.GetDecoderStream(inputStream))
                    {
                        //we'll create a Pgp object factory from the InputStream
                        PgpObjectFactory pgpFactory = new PgpObjectFactory(pgpIn);

                        object pgpObject = null;
                        try
                        {
                            // NextPgpObject raises IOException when the input cannot be parsed as
                            // packets. It is rethrown as NonPGPDataException so callers can tell
                            // non-OpenPGP input apart from decryption failures.
                            pgpObject = pgpFactory.NextPgpObject();
                        }
                        catch (System.IO.IOException ioe)
                        {
                            throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                        }

                        //We pick off the Pgp marker packet if we find it (this is used to find the file type )
                        if (pgpObject is PgpMarker)
                        {
                            // Only one marker packet is skipped. If the next call returns null at
                            // end of data, the null reaches the else branch and is reported as an
                            // unknown message format.
                            pgpObject = pgpFactory.NextPgpObject();
                        }

                        bool verified = false;

                        //decrypt or decompress or verify signature or write file
                        using (Stream outStream = File.Create(outputFileName))
                        {
                            if (pgpObject is PgpEncryptedDataList)
                            {

                                PgpEncryptedDataList enc = (PgpEncryptedDataList)pgpObject;

                                using (Stream publicKeyStream = File.OpenRead(publicKeyFile))
                                {
                                    // The password both decrypts the message and, with the true
                                    // flag, asks for signature checking against the public key
                                    // stream. The null argument stands in for a key store, so the
                                    // stream is the only key source.
                                    ParsePBEEncryptedData(enc, 
                                                            true, 
                                                            out verified, 
                                                            decryptionPassword, 
                                                            null, 
                                                            publicKeyStream, 
                                                            outStream);
                                }                                    
                            }
                            else if (pgpObject is PgpCompressedData)
                            {
                                PgpCompressedData c1 = (PgpCompressedData)pgpObject;
                                using (Stream publicKeyStream = File.OpenRead(publicKeyFile))
                                {
                                    // A compressed but unencrypted message is still checked
                                    // against the public key, because the signature packets sit
                                    // inside the compressed data.
                                    ParseCompressedData(c1, true, out verified, null, publicKeyStream, outStream);
                                }
                            }
                            else if (pgpObject is PgpLiteralData)
                            {
                                PgpLiteralData ld = (PgpLiteralData)pgpObject;
                                // Literal data carries no signature, so verified keeps its false
                                // value.
                                ParseLiteralData(ld, outStream);
                            }
                            else
                            {
                                // Concatenating the object yields its type name in the message.
                                // When pgpObject is null it yields only the prefix text.
                                throw new NonPGPDataException("Unknown message format: " + pgpObject);
                            }
                        }


                        // verified stays false when the first packet is literal data, because no
                        // signature was read, so an unsigned plain message returns false here even
                        // though it was written out.
                        if (verified == false)
                        {
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Org.BouncyCastle.Security.SignatureException)
            {
                // A failed signature check is reported as false, not thrown, so the caller cannot
                // tell an unverified message from a bad signature except by this return value.
                return false;
            }
            catch (PgpException pe)
            {
                // Any PgpException deletes the partly written output file before it is rethrown. A
                // SignatureException instead returns false and leaves whatever was written in
                // place.
                File.Delete(outputFileName);
                throw CalvoRia.BC.BaseLib.newPGPException(pe);
            }


        }

        /// <summary>
        /// Decrypt and verify provided string with the keyFile and key content of privateKey, signature verification with the publicKey. 
        /// </summary>
        /// <param name="inputString">String to be decrypted</param>
        /// <param name="privateKey">String content of the key file (not the file)</param>
        /// <param name="privateKeyPassword">Password that protects the private key file</param>
        /// <param name="publicKey">String content of the key file (not the file) of the public key that signed the data</param>
        /// <param name="outputString">String output for the decrypted data</param>
        /// <returns>ture, if signature verification is success</returns>
        public bool DecryptAndVerifyString(string inputString, string privateKey, string privateKeyPassword, string publicKey, out string outputString)
        {
            //wrap inputString with Stream..
            using (MemoryStream inputStream = new MemoryStream(BaseLib.AsciiGetBytes(inputString)))
            {
                //... and decrypt it with PGP's InputStream method
                using (MemoryStream outputStream = new MemoryStream(1048576))//cca 1 MB stream (temporary file as result may be bigger than 500k)
                {
                    // The key texts are turned into bytes with the ASCII helper, so armored keys
                    // are expected. Non-ASCII characters in them would not survive the conversion.
                    using (Stream privateKeyStream = new MemoryStream(BaseLib.AsciiGetBytes(privateKey)))
                    {
                        using (Stream publicKeyStream = new MemoryStream(BaseLib.AsciiGetBytes(publicKey)))
                        {
                            // outputString is an out parameter, so it must be assigned before the
                            // call below can throw. It holds an empty string if decryption fails.
                            outputString = string.Empty;
                            // The MemoryStream starts with 1048576 bytes (1 MB) of capacity and
                            // grows past it when needed, so larger output still fits.
                            bool result = DecryptAndVerifyStream(inputStream, privateKeyStream, privateKeyPassword, publicKeyStream, outputStream);
                            // The input is read as ASCII but the result is decoded as UTF-8, so an
                            // armored message can carry UTF-8 text.
                            outputString = BaseLib.UTF8GetString(outputStream.ToArray());
                            return result;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decrypt and verify provided string with the provided FileInfo privateKeyFile and provided FileInfo publicKeyFile.
        /// </summary>
        /// <param name="inputString">String to be decrypted</param>
        /// <param name="privateKeyFile">FileInfo content of the key file</param>
        /// <param name="privateKeyPassword">Password that protects the private key file</param>
        /// <param name="publicKeyFile">FileInfo content of the key file of the public key that signed the data</param>
        /// <param name="outputString">String output for the decrypted data</param>
        /// <returns>True if signature verification is success</returns>
        public bool DecryptAndVerifyString(string       inputString, 
                                           FileInfo     privateKeyFile, 
                                           string       privateKeyPassword, 
                                           FileInfo     publicKeyFile, 
                                           out string   outputString)
        {
            // Both files are checked before any stream is opened, so a null argument never leaves
            // a half-run decryption behind.
            if (privateKeyFile == null) throw new System.ArgumentNullException("privateKeyFile");
            if (publicKeyFile == null) throw new System.ArgumentNullException("publicKeyFile");

            outputString = string.Empty;

            //wrap inputString with Stream..
            using (MemoryStream inputStream = new MemoryStream(BaseLib.AsciiGetBytes(inputString)))
            {
                //result may be bigger than 500k
                using (MemoryStream outputStream = new MemoryStream(1048576))//cca 1 MB  temporary stream
                {
                    // Key files are opened only for the length of this call and are closed before
                    // returning, even when decryption throws.
                    using (Stream privateKeyStream = privateKeyFile.OpenRead())
                    {
                        using (Stream publicKeyStream = publicKeyFile.OpenRead())
                        {
                            bool result = DecryptAndVerifyStream(inputStream, privateKeyStream, privateKeyPassword, publicKeyStream, outputStream);
                            outputString = CalvoRia.BC.BaseLib.UTF8GetString(outputStream.ToArray());
                            return result;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decrypt and verify provided string with the provided privateKeyStream and PUBLIC keys publicKeyStream.
        /// </summary>
        /// <param name="inputString">String to be decrypted</param>
        /// <param name="privateKeyStream">Stream of the key file</param>
        /// <param name="privateKeyPassword">Password that protects the private key file</param>
        /// <param name="publicKeyStream">Stream of the key file of the public key that signed the data</param>
        /// <param name="outputString">String output for the decrypted data</param>
        /// <returns>True if signature verification is success</returns>
        public bool DecryptAndVerifyString(string   inputString, 
                                           Stream   privateKeyStream, 
                                           string   privateKeyPassword, 
                                           Stream   publicKeyStream, 
                                           out string outputString)
        {
            // The caller owns both key streams. This method neither opens nor disposes them, only
            // reads them through DecryptAndVerifyStream.
            if (privateKeyStream == null) throw new System.ArgumentNullException("privateKeyStream");
            if (publicKeyStream == null) throw new System.ArgumentNullException("publicKeyStream");

            outputString = string.Empty;

            //wrap inputString with Stream..
            using (MemoryStream inputStream = new MemoryStream(BaseLib.AsciiGetBytes(inputString)))
            {
                //result may be bigger than 500k
                using (MemoryStream outputStream = new MemoryStream(1048576))//cca 1 MB  temporary stream
                {

                    // The key streams are read from their current position, so a stream that was
                    // already consumed will not yield a key.
                    bool result = DecryptAndVerifyStream(inputStream, privateKeyStream, privateKeyPassword, publicKeyStream, outputStream);
                    outputString = CalvoRia.BC.BaseLib.UTF8GetString(outputStream.ToArray());
                    return result;

                }
            }
        }

        /// <summary>
        /// Decrypt and verify provided string wit a KeyStore - better use the provideFile or stream againts the key store when there are multiple key pairs there.
        /// </summary>
        public bool DecryptAndVerifyString(string           inputString, 
                                           KeyStore         keyStore, 
                                           string           privateKeyPassword, 
                                           out string       outputString)
        {
            // Assigned first so the out parameter is set even if the decryption below throws.
            outputString = string.Empty;
            //wrap inputString with Stream..
            using (MemoryStream inputStream = new MemoryStream(CalvoRia.BC.BaseLib.AsciiGetBytes(inputString)))
            {
                //result may be bigger than 500k
                using (MemoryStream outputStream = new MemoryStream(1048576))//cca 1 MB  temporary stream
                {
                    // The key store supplies both the decryption key and the signer's public key,
                    // so no separate public key argument is needed.
                    bool result = DecryptAndVerifyStream(inputStream, keyStore, privateKeyPassword, outputStream);
                    outputString = CalvoRia.BC.BaseLib.UTF8GetString(outputStream.ToArray());
                    return result;
                }
            }
        }

        /// <summary>
        /// Decrypts a file with keys from the key store and deletes the output file on any failure.
        /// </summary>
        public bool DecryptAndVerifyFile(string encryptedFileName, KeyStore keyStore, string privateKeyPassword, string outputFileName)
        {
            try
            {

                // The output file is created before the input is opened. A missing input file
                // therefore still leaves an empty output file, which the catch block then deletes.
                using (Stream outStream = File.Create(outputFileName))
                {
                    using (Stream inputStream = File.OpenRead(encryptedFileName))
                    {
                        return DecryptAndVerifyStream(inputStream, keyStore, privateKeyPassword, outStream);
                    }

                }
            }
            catch (Exception ex)
            {
                //if offending method did not delete file..
                File.Delete(outputFileName);
                // throw ex resets the stack trace to this frame. The exception type is kept, so
                // callers still see the same exception class.
                throw ex;
            }
        }

        /// <summary>
        /// Password-based variant that takes verifying keys from a key store instead of a public
        /// key file.
        /// </summary>
        public bool DecryptAndVerifyFilePBE(string encryptedFileName,
                                            KeyStore keyStore,
                                            string decryptionPassword,
                                            string outputFileName)
        {
            //create a file stream to be decrypted
            try
            {

                using (Stream inputStream = File.OpenRead(encryptedFileName))
                {
                    //get the Pgp InputStream - its DECODED STREAM not an object itself
                    using (Stream pgpIn = PgpUtilities.GetDecoderStream(inputStream))
                    {
                        //we'll create a Pgp object factory from the InputStream
                        PgpObjectFactory pgpFactory = new PgpObjectFactory(pgpIn);

                        object pgpObject = null;
                        try
                        {
                            pgpObject = pgpFactory.NextPgpObject();
                        }
                        catch (System.IO.IOException ioe)
                        {
                            throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                        }                        

                        //We pick off the Pgp marker packet if we find it (this is used to find the file type )
                        if (pgpObject is PgpMarker)
                        {
                            pgpObject = pgpFactory.NextPgpObject();
                        }

                        bool verified = false;

                        //decrypt or decompress or verify signature or write file
                        using (Stream outStream = File.Create(outputFileName))
                        {
                            if (pgpObject is PgpEncryptedDataList)
                            {

                                PgpEncryptedDataList enc = (PgpEncryptedDataList)pgpObject;
                                // The key store is passed in place of a public key stream, so
                                // signer keys are looked up there.
                                ParsePBEEncryptedData(enc,
                                                      true,
                                                      out verified,                                                      
                                                      decryptionPassword,
                                                      keyStore,
                                                      null,
                                                      outStream);
                            }
                            else if (pgpObject is PgpCompressedData)
                            {
                                PgpCompressedData c1 = (PgpCompressedData)pgpObject;
                                ParseCompressedData(c1, true, out verified, keyStore, null, outStream);
                            }
                            else if (pgpObject is PgpLiteralData)
                            {
                                PgpLiteralData ld = (PgpLiteralData)pgpObject;
                                // The explicit cast picks the overload that takes a one-pass
                                // signature. Passing null means nothing is verified.
                                ParseLiteralData(ld, (PgpOnePassSignature)null, outStream);
                            }
                            else
                            {
                                throw new NonPGPDataException("Unknown message format: " + pgpObject);
                            }
                        }


                        // As in the file-based overload, literal data without a signature returns
                        // false.
                        if (verified == false)
                        {
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Org.BouncyCastle.Security.SignatureException)
            {
                // Signature failures return false without deleting the output file, unlike
                // PgpException.
                return false;
            }
            catch (PgpException pe)
            {
                // The output is deleted only for PgpException. Other exceptions leave a partial
                // file.
                File.Delete(outputFileName);
                throw CalvoRia.BC.BaseLib.newPGPException(pe);
            }


        }

        #endregion

        #region Decrypt\Decompress

        /// <summary>
        /// Decrypt file (encryptedFile) and save it with outputFile path and filename. 
        /// Decryption is using keyFile (privateKey) and password (privateKeyPassword).
        /// Returns filename, stored in the encrypted file.
        /// </summary>
        /// <param name="encryptedFile"></param>
        /// <param name="privateKeyFile"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="outputFile"></param>      
        /// <returns>filename of the decrypted file, stored in the encrypted file</returns>
        public string DecryptFile(FileInfo encryptedFile, 
                                  FileInfo privateKeyFile, 
                                  string privateKeyPassword, 
                                  FileInfo outputFile)
        {
            // All three arguments are checked before the try block, so a null argument never
            // reaches the catch block that deletes the output file.
            if (encryptedFile == null)   throw new System.ArgumentNullException("encryptedFile");
            if (privateKeyFile == null)  throw new System.ArgumentNullException("privateKeyFile");
            if (outputFile == null)      throw new System.ArgumentNullException("outputFile");

            try
            {
                using (Stream encryptedStream = encryptedFile.OpenRead())
                {
                    using (Stream privateKeyStream = privateKeyFile.OpenRead())
                    {
                        // The output is created last, so failures opening the input or key file
                        // leave no new output file. The catch block still deletes any existing
                        // file with that name.
                        using (Stream outputStream = outputFile.Create())
                        {
                            // Returns the file name stored in the literal data packet, not the
                            // output path.
                            return DecryptStream(encryptedStream, privateKeyStream, privateKeyPassword, outputStream);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                //if offending method did not delete file..
                File.Delete(outputFile.FullName);
                // The output file is deleted before rethrowing, so a failed decryption never
                // leaves partial plaintext.
                throw ex;
            }
        }

        /// <summary>
        /// Decrypt file (encryptedFileName) and save it with outputFileName (full path and filename). 
        /// Decryption is using the provided password.
        /// Returns filename, stored in the encrypted file.
        /// </summary>
        /// <param name="encryptedFileName"></param>
        /// <param name="password"></param>
        /// <param name="outputFileName"></param>
        /// <returns>filename of the decrypted file, stored in the encrypted file</returns>
        public string DecryptFilePBE(string encryptedFileName, string password, string outputFileName)
        {
            // Remains empty if the message stores no file name.
            string fileName = string.Empty;
            try
            {
                using (Stream inputStream = File.OpenRead(encryptedFileName))
                {
                    //get the Pgp InputStream - its DECODED STREAM not an object itself
                    using (Stream pgpIn = PgpUtilities.GetDecoderStream(inputStream))
                    {
                        //we'll create a Pgp object factory from the InputStream
                        CalvoRia.BC.PgpObjectFactory2 pgpFactory = new CalvoRia.BC.PgpObjectFactory2(pgpIn);

                        object pgpObject;
                        try
                        {
                            pgpObject = pgpFactory.NextPgpObject();
                        }
                        catch (System.IO.IOException ioe)
                        {
                            throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                        }

                        //if the pgpObject is a marker (a marker is used to find the file type), skip it
                        if (pgpObject is PgpMarker)
                        {
                            pgpObject = pgpFactory.NextPgpObject();
                        }

                        bool verified = false;

                        //decrypt or decompress or verify signature or write file
                        using (Stream outputStream = File.Create(outputFileName))
                        {
                            //If encrypted, get the PgpEncryptedData key Id, tying to the private key from the keyStore
                            if (pgpObject is PgpEncryptedDataList)
                            {
                                PgpEncryptedDataList encryptedData = (PgpEncryptedDataList)pgpObject;
                                // false turns off signature checking, so verified is ignored on
                                // this path.
                                fileName = ParsePBEEncryptedData(encryptedData, false, out verified, password, null, null, outputStream);
                            }
                            //If it's compressed, decompress the PgpCompressedData data and verify its signature
                            else if (pgpObject is PgpCompressedData)
                            {
                                PgpCompressedData compressedData = (PgpCompressedData)pgpObject;
                                // Compressed data with no encryption is unpacked without needing
                                // the password.
                                fileName = ParseCompressedData(compressedData, false, out verified, null, null, outputStream);
                            }
                            //now its not a PgpCompressedData
                            //get the file and write it to outputFileName
                            else if (pgpObject is PgpLiteralData)
                            {
                                fileName = ParseLiteralData((PgpLiteralData)pgpObject, outputStream);
                            }
                            else
                            {
                                // A null object means the stream held no packets after any marker,
                                // for example empty input.
                                if (pgpObject == null)
                                {
                                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
                                }
                                else
                                {
                                    throw new NonPGPDataException("Unknown message format: " + pgpObject);
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure deletes the output, including I/O errors. Only PgpException is
                // wrapped into the library's exception type.
                File.Delete(outputFileName);
                if (ex is PgpException)
                    throw CalvoRia.BC.BaseLib.newPGPException((PgpException)ex);
                else
                    throw ex;
            }

            // Reached only on success. Every failure path rethrows.
            return fileName;
        }


        /// <summary>
        /// Decrypt file (encryptedFileName) and save it with outputFileName (full path and filename). 
        /// Decryption is using keyFile (privateKey) and password (privateKeyPassword).
        /// Returns filename, stored in the encrypted file.
        /// </summary>
        /// <param name="encryptedFileName"></param>
        /// <param name="privateKeyFileName"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="outputFileName"></param>
        /// <returns>filename of the decrypted file, stored in the encrypted file</returns>
        public string DecryptFile(string   encryptedFileName, 
                                  string   privateKeyFileName,  
                                  string   privateKeyPassword,  
                                  string   outputFileName)
        {
            //create a file stream to be decrypted
            using (Stream privateKeyStream = File.OpenRead(privateKeyFileName))
            {
                // The key file stays open only while the file is decrypted.
                return DecryptFile(encryptedFileName, privateKeyStream, privateKeyPassword, outputFileName);
            }
        }

        /// <summary>
        /// Decrypt file (encryptedFileName) and save it with outputFileName (full path and filename). 
        /// Decryption is using privateKeyStream (privateKey) and password (privateKeyPassword).
        /// Returns filename, stored in the encrypted file.
        /// </summary>
        /// <param name="encryptedFileName"></param>
        /// <param name="privateKeyStream"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="outputFileName"></param>
        /// <returns>filename of the decrypted file, stored in the encrypted file</returns>
        public string DecryptFile(string     encryptedFileName,
                                  Stream     privateKeyStream,
                                  string     privateKeyPassword,
                                  string     outputFileName)
        {

            try
            {
                using (Stream inputStream = File.OpenRead(encryptedFileName))
                {
                    using (Stream outStream = File.Create(outputFileName))
                    {
                        //create a file stream to be decrypted
                        return DecryptStream(inputStream, privateKeyStream, privateKeyPassword, outStream);
                    }
                }
            }
            catch (Exception ex)
            {
                //if offending method did not delete file..
                File.Delete(outputFileName);
                // Cleanup covers every exception type here, since the stream overload does not
                // delete anything itself.
                throw ex;
            }
        }

        /// <summary>
        /// Decrypt encryptedBytes and save as outputBytes (this is out parameter). 
        /// Decryption is using keyFile (privateKey) and password (privateKeyPassword). 
        /// Return filename, original file stored in the encymessage
        /// </summary>
        /// <param name="encryptedBytes"></param>
        /// <param name="privateKeyBytes"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="outputBytes"></param>        
        /// <returns>filename, original file stored in the encymessage</returns>

        public string DecryptBytes(byte[] encryptedBytes, byte[] privateKeyBytes, string privateKeyPassword, out byte[] outputBytes)
        {
            // The byte arrays are wrapped without copying into fixed-size streams. The output
            // stream grows as needed.
            using (Stream encryptedBytesStream = new MemoryStream(encryptedBytes))
            {
                using (MemoryStream outputStream = new MemoryStream(1048576))//cca 1MB output stream - be carefull if you are decrypting more than 1 MB
                {
                    using (Stream privateKeyStream = new MemoryStream(privateKeyBytes))
                    {
                        string fileName = DecryptStream(encryptedBytesStream, privateKeyStream, privateKeyPassword, outputStream);
                        // ToArray copies just the written bytes, not the spare capacity.
                        outputBytes = outputStream.ToArray();
                        return fileName;
                    }
                }
            }
        }

        /// <summary>
        /// Decrypt an inputStream and save the result in outputStream. 
        /// Decryption is using privateKeyStream (private key) and password (privateKeyPassword). 
        /// Return filename, original file stored in the encymessage
        /// </summary>
        /// <param name="encryptedStream"></param>
        /// <param name="privateKeyStream"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="outputStream"></param>
        /// <returns>filename, original file stored in the encymessage</returns>
        public string DecryptStream(Stream encryptedStream, Stream privateKeyStream, string privateKeyPassword, Stream outputStream)
        {
            // Stays empty for clear-signed input and for messages whose literal data names no
            // file.
            string fileName = string.Empty;

            try
            {
                //get the Pgp InputStream - its DECODED STREAM not an object itself
                using (Stream pgpIn = PgpUtilities.GetDecoderStream(encryptedStream))
                {
                    ArmoredInputStream aIn;

                    // GetDecoderStream returns an ArmoredInputStream only for armored input, and
                    // only armored input can be cleartext signed.
                    if (pgpIn is ArmoredInputStream)
                    {
                        aIn = (ArmoredInputStream)pgpIn;

                        // A cleartext-signed message is not a packet sequence, so it is extracted
                        // as text without a signature check, and no file name is returned.
                        if (aIn.IsClearText())
                        {
                            ClearSignedHelper csHelper = new ClearSignedHelper();
                            csHelper.simpleExtract(aIn, outputStream);
                            return String.Empty;
                        }
                    }


                    //we'll create a Pgp object factory from the InputStream
                    PgpObjectFactory pgpFactory = new PgpObjectFactory(pgpIn);

                    object pgpObject = null;
                    try
                    {
                        // The first packet decides how the rest of the stream is parsed.
                        pgpObject = pgpFactory.NextPgpObject();
                    }
                    catch (System.IO.IOException ioe)
                    {
                        throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                    }

                    //if the pgpObject is a marker (a marker is used to find the file type), skip it
                    if (pgpObject is PgpMarker)
                    {
                        pgpObject = pgpFactory.NextPgpObject();
                        // The debug message is logged only after the next object has been read
                        // successfully.
                        Debug("OpenPGP marker packet present.");
                    }

                    bool verified = false;

                    //If encrypted, get the PgpEncryptedData key Id, tying any matching private key from the keyStore
                    if (pgpObject is  PgpEncryptedDataList)
                    {
                        PgpEncryptedDataList encryptedData = (PgpEncryptedDataList)pgpObject;
                        // The null key store makes the private key stream the only source of
                        // decryption keys.
                        fileName = ParseEncryptedData(encryptedData, false, out verified, null, privateKeyStream, privateKeyPassword, null, outputStream);
                    }
                        //If it's compressed, decompress the PgpCompressedData data and verify its signature
                    else if (pgpObject is PgpCompressedData)
                    {
                        PgpCompressedData compressedData = (PgpCompressedData)pgpObject;
                        // Compressed data is unpacked without any key, and signatures inside it
                        // are not checked here because verification is off.
                        fileName = ParseCompressedData(compressedData, false, out verified, null, null, outputStream);
                    }
                        //now we have a PgpOnePassSignatureList, it means that it is not encrypted, but signed 
                        //just verify signature and write the file to outputStream
                    else if (pgpObject is PgpOnePassSignatureList)
                    {
                        PgpOnePassSignatureList onePassSignatureList = (PgpOnePassSignatureList)pgpObject;
                        // The factory is passed on because the literal data and the signature
                        // follow the one-pass list as later packets.
                        fileName = ParseSignedData(onePassSignatureList, pgpFactory, null, null, outputStream);
                    }
                        //signature-version3 signed data
                    else if (pgpObject is PgpSignatureList)
                    {
                        PgpSignatureList signatureList = (PgpSignatureList)pgpObject;
                        // Here the signatures come before the data, unlike the one-pass form, so
                        // the same factory continues the read.
                        fileName = ParseSignedDataVersion3(signatureList, pgpFactory, null, null, outputStream);
                    }
                        //now its not a PgpCompressedData or PgpEncryptedData
                        //get the file and write it to outputStream
                    else if (pgpObject is PgpLiteralData)
                    {
                        // An unencrypted, unsigned message is written out as is.
                        fileName = ParseLiteralData((PgpLiteralData)pgpObject, outputStream);
                    }
                    else
                    {
                        if (pgpObject == null)
                        {
                            throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
                        }
                        else
                        {
                            throw new NonPGPDataException("Unknown message format: " + pgpObject);
                        }
                    }
                }
            }
            catch (PgpException pe)
            {
                // Only PgpException is translated. NonPGPDataException and I/O errors pass through
                // unchanged.
                throw CalvoRia.BC.BaseLib.newPGPException(pe);
            }


            return fileName;
        }

        /// <summary>
        /// Decrypt an inputStream and save the result in outputStream. 
        /// Decryption is using keyStore and password (privateKeyPassword). 
        /// Return filename, original file stored in the encrypted message
        /// </summary>
        /// <param name="encryptedStream"></param>
        /// <param name="keyStore"></param>
        /// <param name="privateKeyPassword"></param>
        /// <returns>filename, original file stored in the encrypted message</returns>
        public string DecryptStream(Stream encryptedStream, KeyStore keyStore, string privateKeyPassword, Stream outputStream)
        {
            // Uses the same dispatch as the private key stream overload, with keys looked up in
            // the key store.
            string fileName = string.Empty;

            try
            {
                //get the Pgp InputStream - its DECODED STREAM not an object itself
                using (Stream pgpIn = PgpUtilities.GetDecoderStream(encryptedStream))
                {
                    ArmoredInputStream aIn;

                    if (pgpIn is ArmoredInputStream)
                    {
                        aIn = (ArmoredInputStream)pgpIn;

                        // Clear-signed text is extracted without verification and with no file
                        // name.
                        if (aIn.IsClearText())
                        {
                            ClearSignedHelper csHelper = new ClearSignedHelper();
                        
                            csHelper.simpleExtract(aIn, outputStream);
                            return String.Empty;
                        }
                    }


                    //we'll create a Pgp object factory from the InputStream
                    PgpObjectFactory pgpFactory = new PgpObjectFactory(pgpIn);

                    object pgpObject = null;
                    try
                    {
                        pgpObject = pgpFactory.NextPgpObject();
                    }
                    catch (System.IO.IOException ioe)
                    {
                        throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                    }


                    //if the pgpObject is a marker (a marker is used to find the file type), skip it
                    if (pgpObject is PgpMarker)
                    {
                        pgpObject = pgpFactory.NextPgpObject();
                    }

                    bool verified = false;


                    if (pgpObject is PgpEncryptedDataList)
                    {
                        PgpEncryptedDataList encryptedData = (PgpEncryptedDataList)pgpObject;
                        // The key store is searched for a private key matching one of the
                        // message's key IDs.
                        fileName = ParseEncryptedData(encryptedData, false, out verified, keyStore, null, privateKeyPassword, null, outputStream);
                    }
                    //If it's compressed, decompress the PgpCompressedData data and verify its signature
                    else if (pgpObject is PgpCompressedData)
                    {
                        PgpCompressedData compressedData = (PgpCompressedData)pgpObject;
                        // Signatures are not checked here: both key sources passed to the parser
                        // are null and checking is off.
                        fileName = ParseCompressedData(compressedData, false, out verified, null, null, outputStream);
                    }
                        //now we have a PgpOnePassSignatureList, it must be verified
                    else if (pgpObject is PgpOnePassSignatureList)
                    {
                        PgpOnePassSignatureList onePassSignatureList = (PgpOnePassSignatureList)pgpObject;
                        fileName = ParseSignedData(onePassSignatureList, pgpFactory, null, null, outputStream);
                    }
                        //signature-version3 signed data
                    else if (pgpObject is PgpSignatureList)
                    {
                        PgpSignatureList signatureList = (PgpSignatureList)pgpObject;
                        fileName = ParseSignedDataVersion3(signatureList, pgpFactory, null, null, outputStream);
                    }
                        //now its not a PgpCompressedData or a PgpOnePassSignature or PgpEncryptedData
                        //get the file and write it to outputStream
                    else if (pgpObject is PgpLiteralData)
                    {
                        fileName = ParseLiteralData((PgpLiteralData)pgpObject, outputStream);
                    }
                    else
                    {
                        if (pgpObject == null)
                        {
                            throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
                        }
                        else
                        {
                            throw new NonPGPDataException("Unknown message format: " + pgpObject);
                        }
                    }
                }
            }
            catch (PgpException pe)
            {
                // The original PgpException is wrapped into the library's exception type.
                throw BaseLib.newPGPException(pe);
            }

            return fileName;
        }

        /// <summary>
        /// Decrypt inputFilename and unzip stored files to outputFolderName. 
        /// Decryption is using keyFile(encryptedStream) and password (privateKeyPassword).
        /// Return a string[] array with filenames, contained in the encrypted message
        /// </summary>
        /// <param name="encryptedPGPStream"></param>
        /// <param name="keyStore"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="outputFolderName"></param>
        /// <returns>array of decrypted filenames, contained in the encrypted message</returns>
        public string[] DecryptTo(Stream encryptedPGPStream, KeyStore keyStore, string privateKeyPassword, string outputFolderName)
        {
            // Thin alias that keeps the public name DecryptTo.
            return DecryptStreamInFolder(encryptedPGPStream, keyStore, privateKeyPassword, outputFolderName);
        }

        /// <summary>
        /// Decrypt inputFilename and unzip stored files to outputFolderName. 
        /// Decryption is using keyFile(encryptedStream) and password (privateKeyPassword).
        /// Return a string[] array with filenames, contained in the encrypted message
        /// </summary>
        /// <param name="encryptedPGPStream"></param>
        /// <param name="keyStore"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="outputFolderName"></param>
        /// <returns>array of decrypted filenames, contained in the encrypted message</returns>
        public string[] DecryptStreamInFolder(Stream encryptedPGPStream, KeyStore keyStore, string privateKeyPassword, string outputFolderName)
        {
            // Empty when nothing is written, and never null on success.
            string[] results = new string[] { };

            try
            {
                //get the Pgp InputStream - its DECODED STREAM not an object itself
                using (Stream pgpIn = PgpUtilities.GetDecoderStream(encryptedPGPStream))
                {

                    //we'll create a Pgp object factory from the InputStream
                    PgpObjectFactory pgpFactory = new PgpObjectFactory(pgpIn);

                    object pgpObject = null;
                    try
                    {
                        pgpObject = pgpFactory.NextPgpObject();
                    }
                    catch (System.IO.IOException ioe)
                    {
                        throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                    }
                    
                    
                    //if the pgpObject is a marker (a marker is used to find the file type), skip it
                    if (pgpObject is PgpMarker)
                    {
                        pgpObject = pgpFactory.NextPgpObject();
                    }

                    //If encrypted, get the PgpEncryptedData key Id, tying it to the private key from the keyStore
                    if (pgpObject is PgpEncryptedDataList)
                    {
                        PgpEncryptedDataList encryptedData = (PgpEncryptedDataList)pgpObject;
                        // Files are written under outputFolderName using the names stored in the
                        // message, which is why an array of names is returned.
                        results = ParseEncryptedDataTo(encryptedData,  false, keyStore, null, privateKeyPassword, null, outputFolderName);
                    }
                    // if it's compressed, decompress the PgpCompressedData data and verify its signature
                    else if (pgpObject is PgpCompressedData)
                    {
                        PgpCompressedData compressedData = (PgpCompressedData)pgpObject;
                        // The key store is passed, but with checking turned off no signature is
                        // verified.
                        results = ParseCompressedDataTo(compressedData, false, keyStore, null, outputFolderName);
                    }
                    //now we have a PgpOnePassSignatureList, it means that it is not encrypted, but signed 
                    //just verify signature and write the file to the output folder
                    else if (pgpObject is PgpOnePassSignatureList)
                    {
                        PgpOnePassSignatureList onePassSignatureList = (PgpOnePassSignatureList)pgpObject;
                        // The signature is not verified: both key arguments are null.
                        results = ParseSignedDataTo(onePassSignatureList, pgpFactory, null, null, outputFolderName);
                    }
                    //signature-version3 signed data
                    else if (pgpObject is PgpSignatureList)
                    {
                        PgpSignatureList signatureList = (PgpSignatureList)pgpObject;
                        results = ParseSignedDataVersion3To(signatureList, pgpFactory, null, null, outputFolderName);
                    }
                    //now its not a PgpCompressedData or a PgpOnePassSignature or PgpEncryptedData
                    //get the file and write it to the output stream
                    else if (pgpObject is PgpLiteralData)
                    {
                        // A bare literal packet yields a single file.
                        results = ParseLiteralDataTo((PgpLiteralData)pgpObject, null, outputFolderName);
                    }
                    else
                    {
                        if (pgpObject == null)
                        {
                            throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
                        }
                        else
                        {
                            throw new NonPGPDataException("Unknown message format: " + pgpObject);
                        }
                    }
                }
            }
            catch (PgpException pe)
            {
                // Files already written to the folder are not removed on failure.
                throw BaseLib.newPGPException(pe);
            }

            return results;
        }


        /// <summary>
        /// Decrypt inputFilename and unzip the file stored to outputFolderName. 
        /// Decryption is using password (privateKeyPassword) if there is password protected symetric encryption. 
        /// Return a string[] array with filenames, contained in the encrypted message
        /// </summary>
        /// <param name="encryptedPGPStream"></param>
        /// <param name="decryptionPassword"></param>
        /// <param name="outputStream"></param>
        /// <returns>Returns the name of original file that is stored in the encrypted message</returns>
        public string DecryptStreamPBE(Stream encryptedPGPStream, string decryptionPassword, Stream outputStream)
        {
            // Password decryption with a single output stream. No marker or clear-sign handling
            // beyond the marker skip.
            string fileName = string.Empty;

            try
            {
                //get the Pgp InputStream - its DECODED STREAM not an object itself
                using (Stream pgpIn = PgpUtilities.GetDecoderStream(encryptedPGPStream))
                {

                    //we'll create a Pgp object factory from the InputStream
                    //hack the PgpObjectFactory until bouncycast fix the BC PGP bug
                    CalvoRia.BC.PgpObjectFactory2 pgpFactory = new CalvoRia.BC.PgpObjectFactory2(pgpIn);

                    object pgpObject = null;
                    try
                    {
                        // The first packet decides the parse path, just as in DecryptStream.
                        pgpObject = pgpFactory.NextPgpObject();
                    }
                    catch (System.IO.IOException ioe)
                    {
                        throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                    }


                    //if the pgpObject is a marker (a marker is used to find the file type), skip it
                    if (pgpObject is PgpMarker)
                    {
                        pgpObject = pgpFactory.NextPgpObject();
                    }

                    bool verified = false;
                    //If encrypted, get the PgpEncryptedData key Id, tying it to the private key from the keyStore
                    if (pgpObject is PgpEncryptedDataList)
                    {
                        PgpEncryptedDataList encryptedData = (PgpEncryptedDataList)pgpObject;
                        // With checking turned off, the out value verified is never read.
                        fileName = ParsePBEEncryptedData(encryptedData, false, out verified, decryptionPassword, null, null, outputStream);
                    }
                        // if it's compressed, decompress the PgpCompressedData data and verify its signature
                    else if (pgpObject is PgpCompressedData)
                    {
                        PgpCompressedData compressedData = (PgpCompressedData)pgpObject;
                        fileName = ParseCompressedData(compressedData, false, out verified, null, null, outputStream);
                    }
                        //now its not a PgpCompressedData or a PgpOnePassSignature or PgpEncryptedData
                        //get the file and write it to the output stream
                    else if (pgpObject is PgpLiteralData)
                    {
                        // Unencrypted literal data needs no password.
                        fileName = ParseLiteralData((PgpLiteralData)pgpObject, outputStream);
                    }
                    else
                    {
                        if (pgpObject == null)
                        {
                            throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
                        }
                        else
                        {
                            throw new NonPGPDataException("Unknown message format: " + pgpObject);
                        }
                    }
                }
            }
            catch (PgpException pe)
            {
                throw BaseLib.newPGPException(pe);
            }

            // Holds the name stored in the message, or stays empty if none was stored.
            return fileName;
        }

        /// <summary>
        /// Decrypt inputFilename and unzip stored files to outputFolderName. 
        /// Decryption is using password (privateKeyPassword) if there is password protected symetric encryption. 
        /// Return a string[] array with filenames, contained in the encrypted message
        /// </summary>
        /// <param name="encryptedPGPStream"></param>
        /// <param name="decryptionPassword"></param>
        /// <param name="outputFolderName"></param>
        /// <returns>Returns the name of one of the original files that are stored in the encrypted message (if the files are more than one)</returns>
        public string[] DecryptPBETo(Stream encryptedPGPStream, string decryptionPassword, string outputFolderName)
        {
            // Alias for DecryptStreamPBEInFolder.
            return DecryptStreamPBEInFolder(encryptedPGPStream, decryptionPassword, outputFolderName);
        }

        /// <summary>
        /// Password-based decryption into a folder. Signed-only packet lists are not handled and
        /// fall into the unknown-format error.
        /// </summary>
        public string[] DecryptStreamPBEInFolder(Stream encryptedPGPStream, string decryptionPassword, string outputFolderName)
        {
            string[] filenames = new string[] { };

            try
            {
                //get the Pgp InputStream - its DECODED STREAM not an object itself
                using (Stream pgpIn = PgpUtilities.GetDecoderStream(encryptedPGPStream))
                {
                    //we'll create a Pgp object factory from the InputStream
                    //hack the PgpObjectFactory until bouncycast fix the BC PGP bug
                    CalvoRia.BC.PgpObjectFactory2 pgpFactory = new CalvoRia.BC.PgpObjectFactory2(pgpIn);

                    object pgpObject = null;
                    try
                    {
                        pgpObject = pgpFactory.NextPgpObject();
                    }
                    catch (System.IO.IOException ioe)
                    {
                        throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                    }


                    //if the pgpObject is a marker (a marker is used to find the file type), skip it
                    if (pgpObject is PgpMarker)
                    {
                        pgpObject = pgpFactory.NextPgpObject();
                    }

                    //If encrypted, get the PgpEncryptedData key Id, tying it to the private key from the keyStore
                    if (pgpObject is PgpEncryptedDataList)
                    {
                        PgpEncryptedDataList encryptedData = (PgpEncryptedDataList)pgpObject;
                        // Both key sources are null and checking is off, so signatures are never
                        // verified here.
                        filenames = ParsePBEEncryptedDataTo(encryptedData, false, decryptionPassword, null, null, outputFolderName);
                    }
                        // if it's compressed, decompress the PgpCompressedData data and verify its signature
                    else if (pgpObject is PgpCompressedData)
                    {
                        PgpCompressedData compressedData = (PgpCompressedData)pgpObject;
                        // Nulls stand in for both the key store and the key stream.
                        filenames = ParseCompressedDataTo(compressedData, false, null, null, outputFolderName);
                    }
                        //now its not a PgpCompressedData or a PgpOnePassSignature or PgpEncryptedData
                        //get the literal data from it and write it to the out file(outputFolderName + the LiteralDataName)
                    else if (pgpObject is PgpLiteralData)
                    {
                        // A single unencrypted file is written into the folder.
                        filenames = ParseLiteralDataTo((PgpLiteralData)pgpObject, null, outputFolderName);
                    }
                    else
                    {
                        if (pgpObject == null)
                        {
                            throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
                        }
                        else
                        {
                            throw new NonPGPDataException("Unknown message format: " + pgpObject);
                        }
                    }
                }
            }
            catch (PgpException pe)
            {
                // Files already extracted stay in the folder when an error occurs.
                throw BaseLib.newPGPException(pe);
            }

            return filenames;
        }

        /// <summary>
        /// Decrypt inputFilename and unzip stored files to outputFolderName. 
        /// Decryption is using password (privateKeyPassword) if there is password protected symetric encryption. 
        /// </summary>
        /// <param name="encryptedFileName"></param>
        /// <param name="decryptionPassword"></param>
        /// <param name="outputFolderName"></param>
        /// <returns>Returns the name of one of the original files that are stored in the encrypted message (if the files are more than one)</returns>
        public string[] DecryptFilePBEInFolder(string encryptedFileName, string decryptionPassword, string outputFolderName)
        {
            // The path is not checked for existence first, so OpenRead throws
            // FileNotFoundException for a missing file.
            FileInfo inputFile = new FileInfo(encryptedFileName);

            using (Stream encryptedPGPStream = inputFile.OpenRead())
            {
                // The file stream is disposed when this call returns, whether it succeeds or
                // throws.
                return DecryptStreamPBEInFolder(encryptedPGPStream, decryptionPassword, outputFolderName);
            }
        }

        /// <summary>
        /// Decrypt inputFilename and unzip stored files to outputFolderName.
        /// Decryption is using keyFile(publicKeyStream) and password (privateKeyPassword).
        /// Return a string[] array with filenames, contained in the encrypted message.
        /// </summary>
        /// <param name="encryptedPGPStream"></param>
        /// <param name="privateKeyStream"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="outputFolderName"></param>
        /// <returns>Returns the name of one of the original files that are stored in the encrypted message (if the files are more than one)</returns>
        public string[] DecryptTo(Stream     encryptedPGPStream, 
                                  Stream     privateKeyStream, 
                                  string     privateKeyPassword, 
                                  string     outputFolderName)
        {
            // The overload chosen here takes a private key stream rather than a key store.
            return DecryptStreamInFolder(encryptedPGPStream, privateKeyStream, privateKeyPassword, outputFolderName);
        }

        #endregion
    }
}

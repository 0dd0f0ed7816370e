using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using CalvoRia.BC;
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Utilities.IO;

namespace CalvoRia.Pgp
{
	/// <summary>
	/// Summary description for PGPLib.
	/// </summary>
    public partial class PGPLib
	{
        #region passphrase overloads
        /// <summary>
        /// Decrypts an OpenPGP message isn the stream <paramref name="encryptedPGPStream"/> and dumps
        /// the extracted data to the <paramref name="outputStream"/>. The encrypted message should be
        /// encrypted using symmetric key with passphrase fisrt
        /// </summary>
        /// <param name="encryptedPGPStream">a stream containing an OpenPGP message</param>
        /// <param name="decryptionPassword">a string containing the decryption password</param>
        /// <param name="outputStream">a stream for working with the decrypted data</param>
        /// <returns><b>a file name</b> or "_CONSOLE" if the embedded data is not a file</returns>
        public string DecryptStreamPBE(Stream encryptedPGPStream, string decryptionPassword, Stream outputStream)
        {
            // This returns the file name stored in the literal packet, or stays empty if a branch
            // returns nothing. The decrypted bytes go to outputStream, and the caller keeps
            // ownership of that stream.
            string fileName = string.Empty;
            try
            {
                // GetDecoderStream takes both armored and binary input. Disposing inStream here
                // may also close the caller's encryptedPGPStream.
                using (Stream inStream = PgpUtilities.GetDecoderStream(encryptedPGPStream))
                {
                    // PgpObjectFactory2 is used on the passphrase paths, while the key paths use
                    // PgpObjectFactory.
                    PgpObjectFactory2 pgpF = new PgpObjectFactory2(inStream);
                    PgpObject pgp = null;

                    try
                    {
                        pgp = pgpF.NextPgpObject();
                    }
                    catch (IOException ioe)
                    {
                        // An IOException on the first packet means the input is not OpenPGP at
                        // all, so it is reported as NonPGPDataException rather than left as an I/O
                        // failure.
                        throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                    }

                    // the first object might be a PGP marker packet.
                    if (pgp is PgpMarker)
                    {
                        // A marker packet carries no data, so the real content is the packet after
                        // it. Only one leading marker is skipped.
                        pgp = pgpF.NextPgpObject();
                    }

                    // The integrity result is read from the parsers but not passed on to the
                    // caller.
                    bool integrityIntact = false;
                    if (pgp is PgpEncryptedDataList)
                    {
                        PgpEncryptedDataList encList = (PgpEncryptedDataList)pgp;
                        fileName = ParsePBEEncryptedData(encList, false, out integrityIntact, decryptionPassword, null, null, outputStream);
                    }
                    else if (pgp is PgpCompressedData)
                    {
                        PgpCompressedData cData = (PgpCompressedData)pgp;
                        // Compressed or bare literal input has no encryption layer, so it is
                        // extracted whether or not the password is right.
                        fileName = ParseCompressedData(cData, false, out integrityIntact, null, null, outputStream);
                    }
                    else if (pgp is PgpLiteralData)
                    {
                        PgpLiteralData literalDataObj = (PgpLiteralData)pgp;
                        fileName = ParseLiteralData(literalDataObj, outputStream);
                    }
                    else if (pgp == null)
                    {
                        throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
                    }
                    else
                    {
                        throw new NonPGPDataException("Unknown message format: " + pgp);
                    }
                }
            }
            catch (PgpException pe)
            {
                throw BaseLib.newPGPException(pe);
            }
            return fileName;
        }


        /// <summary>
        /// Decrypts an OpenPGP message isn the stream <paramref name="encryptedPGPStream"/> and dumps
        /// the extracted data to the folder <paramref name="outputFolderName"/>
        /// </summary>
        /// <param name="encryptedPGPStream">a stream containing an OpenPGP message</param>
        /// <param name="decryptionPassword">a string containing the decryption password</param>
        /// <param name="outputFolderName">location where to save the decrypted data</param>
        /// <returns><b>a list of file names</b> or "_CONSOLE" if the embedded data is not a file</returns>
        public string[] DecryptPBETo(Stream encryptedPGPStream, string decryptionPassword, string outputFolderName)
        {
            return DecryptStreamPBEInFolder(encryptedPGPStream, decryptionPassword, outputFolderName);
        }
        /// <summary>
        /// Decrypts an OpenPGP message isn the stream <paramref name="encryptedPGPStream"/> and dumps
        /// the extracted data to the folder <paramref name="outputFolderName"/>
        /// </summary>
        /// <param name="encryptedPGPStream">a stream containing an OpenPGP message</param>
        /// <param name="decryptionPassword">a string containing the decryption password</param>
        /// <param name="outputFolderName">location where to save the decrypted data</param>
        /// <returns><b>a list of file names</b> or "_CONSOLE" if the embedded data is not a file</returns>
        public string[] DecryptStreamPBEInFolder(Stream encryptedPGPStream, string decryptionPassword, string outputFolderName)
        {
            // If no branch assigns a value, an empty array is returned rather than null.
            string[] extractedFilenames = new String[0] { };
            try
            {
                using (Stream inStream = PgpUtilities.GetDecoderStream(encryptedPGPStream))
                {
                    PgpObjectFactory2 pgpF = new PgpObjectFactory2(inStream);
                    PgpObject pgp = null;

                    try
                    {
                        pgp = pgpF.NextPgpObject();
                    }
                    catch (IOException ioe)
                    {
                        throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                    }

                    // the first object might be a PGP marker packet.
                    if (pgp is PgpMarker)
                    {
                        pgp = pgpF.NextPgpObject();
                    }

                    // Unlike the key-based path, signed messages with no encryption are not
                    // accepted here and fall through to "Unknown message format".
                    if (pgp is PgpEncryptedDataList)
                    {
                        PgpEncryptedDataList encList = (PgpEncryptedDataList)pgp;
                        extractedFilenames = ParsePBEEncryptedDataTo(encList, false, decryptionPassword, null, null, outputFolderName);
                    }
                    else if (pgp is PgpCompressedData)
                    {
                        PgpCompressedData cData = (PgpCompressedData)pgp;
                        extractedFilenames = ParseCompressedDataTo(cData, false, null, null, outputFolderName);
                    }
                    else if (pgp is PgpLiteralData)
                    {
                        PgpLiteralData literalDataObj = (PgpLiteralData)pgp;
                        extractedFilenames = ParseLiteralDataTo(literalDataObj, null, outputFolderName);
                    }
                    else if (pgp == null)
                    {
                        throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
                    }
                    else
                    {
                        throw new NonPGPDataException("Unknown message format: " + pgp);
                    }
                }
            }
            catch (PgpException pe)
            {
                throw BaseLib.newPGPException(pe);
            }

            return extractedFilenames;
        }
        /// <summary>
        /// Decrypts an OpenPGP message isn the file <paramref name="encryptedFileName"/> and dumps
        /// the extracted data to the folder <paramref name="outputFolderName"/>
        /// </summary>
        /// <param name="encryptedFileName">a file name containing an OpenPGP message encrypted with passphrase</param>
        /// <param name="decryptionPassword">a string containing the decryption password</param>
        /// <param name="outputFolderName">location where to save the decrypted data</param>
        /// <returns>a list of file names or "_CONSOLE" if the embedded data is not a file</returns>
        public string[] DecryptFilePBEInFolder(string encryptedFileName, string decryptionPassword, string outputFolderName)
        {
            FileInfo encFileInfo = new FileInfo(encryptedFileName);
            using (Stream encryptedPGPStream = encFileInfo.OpenRead())
            {
                return DecryptStreamPBEInFolder(encryptedPGPStream, decryptionPassword, outputFolderName);
            }
        }
        #endregion
        public string[] DecryptTo(Stream encryptedPGPStream, Stream privateKeyStream, string privateKeyPassword, string outputFolderName)
        {
            return DecryptStreamInFolder(encryptedPGPStream, privateKeyStream, privateKeyPassword, outputFolderName);
        }
        public string[] DecryptStreamInFolder(Stream encryptedPGPStream, Stream privateKeyStream, string privateKeyPassword, string outputFolderName)
        {
            string[] extractedFilenames = new String[0];
            try
            {
                using (Stream inStream = PgpUtilities.GetDecoderStream(encryptedPGPStream))
                {
                    // This is the key-based path, so messages that are only signed are also
                    // accepted below.
                    PgpObjectFactory pgpF = new PgpObjectFactory(inStream);
                    PgpObject pgp = null;

                    try
                    {
                        pgp = pgpF.NextPgpObject();
                    }
                    catch (IOException ioe)
                    {
                        throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                    }

                    // the first object might be a PGP marker packet.
                    if (pgp is PgpMarker)
                    {
                        pgp = pgpF.NextPgpObject();
                    }

                    if (pgp is PgpEncryptedDataList)
                    {
                        PgpEncryptedDataList encList = (PgpEncryptedDataList)pgp;
                        // The private key comes from privateKeyStream, and the key store argument
                        // is null.
                        extractedFilenames = ParseEncryptedDataTo(encList, false, null, privateKeyStream, privateKeyPassword, null, outputFolderName);
                    }
                    else if (pgp is PgpCompressedData)
                    {
                        PgpCompressedData cData = (PgpCompressedData)pgp;
                        extractedFilenames = ParseCompressedDataTo(cData, false, null, null, outputFolderName);
                    }
                    else if (pgp is PgpOnePassSignatureList)
                    {
                        PgpOnePassSignatureList signList = (PgpOnePassSignatureList)pgp;
                        // A one-pass signature list is followed by the literal data, so the
                        // factory is passed in to read the packets that come next.
                        extractedFilenames = ParseSignedDataTo(signList, pgpF, null, null, outputFolderName);
                    }
                    else if (pgp is PgpSignatureList)
                    {
                        PgpSignatureList signList = (PgpSignatureList)pgp;
                        // An old-style signature list is one where the signature comes before the
                        // data. It is handled by its own parser.
                        extractedFilenames = ParseSignedDataVersion3To(signList, pgpF, null, null, outputFolderName);
                    }
                    else if (pgp is PgpLiteralData)
                    {
                        PgpLiteralData literalDataObj = (PgpLiteralData)pgp;
                        extractedFilenames = ParseLiteralDataTo(literalDataObj, null, outputFolderName);
                    }
                    else if (pgp == null)
                    {
                        throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
                    }
                    else
                    {
                        throw new NonPGPDataException("Unknown message format: " + pgp);
                    }
                }
            }
            catch (PgpException pe)
            {
                throw BaseLib.newPGPException(pe);
            }

            return extractedFilenames;
        }
        public string[] DecryptTo(string encryptedFileName, string privateKeyFileName, string privateKeyPassword, string outputFolderName)
        {
            // Both files stay open until decryption finishes. The key file is read inside
            // DecryptStreamInFolder.
            using (Stream encryptedPGPStream = File.OpenRead(encryptedFileName))
            {
                using(Stream privateKeyStream = File.OpenRead(privateKeyFileName))
                {
                    return DecryptStreamInFolder(encryptedPGPStream, privateKeyStream, privateKeyPassword, outputFolderName);
                }
            }
        }
        /// <summary>
        /// Decrypt a file with a key from a Key Store. With this version of the decrypt call there is no need to specify the key identifier
        /// as the library will automatically find the correct decryption key in the specified key store
        /// </summary>
        /// <param name="encryptedFileName">The encrypted data. PGP encrypted is expected)</param>
        /// <param name="keyStore">A key store loaded with private keys</param>
        /// <param name="privateKeyPassword">The password used to protect the private keys and needed to decrypt them</param>
        /// <param name="outputFolderName">Where to save the decrypted files to</param>
        /// <returns>A list with file names of all files that have been extracted</returns>
        public string[] DecryptTo(string encryptedFileName, KeyStore keyStore, string privateKeyPassword, string outputFolderName)
        {
            using(Stream encryptedPGPStream = File.OpenRead(encryptedFileName)) 
            {
                return DecryptStreamInFolder(encryptedPGPStream, keyStore, privateKeyPassword, outputFolderName);
            }
        }
        public string[] DecryptFileInFolder(string encryptedFileName, string privateKeyFileName, string privateKeyPassword, string outputFolderName)
        {
            FileInfo encFileInfo = new FileInfo(encryptedFileName);
            FileInfo decFileInfo = new FileInfo(privateKeyFileName);

            using (Stream encryptedPGPStream = encFileInfo.OpenRead())
            {
                using(Stream privateKeyStream = decFileInfo.OpenRead())
                { 
                    return DecryptStreamInFolder(encryptedPGPStream, privateKeyStream, privateKeyPassword, outputFolderName);
                }
            }
        }
        /// <summary>
        /// Decrypt a file with a key from a Key Store. With this version of the decrypt call there is no need to specify the key identifier
        /// as the library will automatically find the correct decryption key in the specified key store
        /// </summary>
        /// <param name="encryptedFileName">The encrypted data. PGP encrypted is expected)</param>
        /// <param name="keyStore">A key store loaded with private keys</param>
        /// <param name="privateKeyPassword">The password used to protect the private keys and needed to decrypt them</param>
        /// <param name="outputFolderName">Where to save the decrypted files to</param>
        /// <returns>A list with file names of all files that have been extracted</returns>
        public string[] DecryptFileInFolder(string encryptedFileName, KeyStore keyStore, string privateKeyPassword, string outputFolderName)
        {
            FileInfo encFileInfo = new FileInfo(encryptedFileName);

            using (Stream encryptedPGPStream = encFileInfo.OpenRead())
            {
                return DecryptStreamInFolder(encryptedPGPStream, keyStore, privateKeyPassword, outputFolderName);
            }
        }
        /// <summary>
        /// Decrypt a file with a key from a Key Store. With this version of the decrypt call there is no need to specify the key identifier
        /// as the library will automatically find the correct decryption key in the specified key store
        /// </summary>
        /// <param name="encryptedFileName">The encrypted data. PGP encrypted is expected)</param>
        /// <param name="keyStore">A key store loaded with private keys</param>
        /// <param name="privateKeyPassword">The password used to protect the private keys and needed to decrypt them</param>
        /// <param name="outputFileName">Where to save the decrypted file</param>
        /// <returns>
        /// The name of extracted file or "_CONSOLE" if the PGP message is 
        /// not embedded any proper filename e.g. string backup
        /// </returns>
        public string DecryptFile(string encryptedFileName, KeyStore keyStore, string privateKeyPassword, string outputFileName)
        {
            // outputFileName is created before decryption, even when the message later gives its
            // own file name.
            string extractedFileName = null;
            try
            {
                using (Stream encryptedPGPStream = File.OpenRead(encryptedFileName))
                {
                    using (Stream outputStream = File.Create(outputFileName))
                    {
                        extractedFileName = DecryptStream(encryptedPGPStream, keyStore, privateKeyPassword, outputStream);
                    }
                }
            }
            catch (PgpException pe)
            {
                // A partly written output file is deleted when decryption fails with a
                // PgpException. Other exceptions leave the file in place.
                File.Delete(outputFileName);
                throw BaseLib.newPGPException(pe);
            }
            return extractedFileName;
        }
        public string DecryptString(string encryptedString, string privateKeyAscii, string privateKeyPassword)
        {
            // The argument is taken as a path when such a file exists. Otherwise it is treated as
            // ASCII-armored key text.
            if (File.Exists(privateKeyAscii))
            {
                return DecryptString(encryptedString, new FileInfo(privateKeyAscii), privateKeyPassword);
            }

            // The key text is turned into bytes with ASCII, so characters outside ASCII are not
            // kept.
            using (Stream privateKeyStream = new MemoryStream(BaseLib.AsciiGetBytes(privateKeyAscii)))
            { 
                return DecryptString(encryptedString, privateKeyStream, privateKeyPassword);
            }
        }
        public string DecryptString(string encryptedString, KeyStore keyStore, string privateKeyPassword)
        {
            try
            {
                // The encrypted string is read as ASCII bytes, so it is expected to be armored
                // text.
                using (Stream encryptedPGPStream = new MemoryStream(BaseLib.AsciiGetBytes(encryptedString)))
                {
                    using (Stream inStream = PgpUtilities.GetDecoderStream(encryptedPGPStream))
                    using (MemoryStream outputStream = new MemoryStream(1048576))
                    {
                        // Clear-signed text is not packet data. Its content is copied out as it
                        // stands and the signature is not checked, so the factory is never
                        // reached.
                        if((inStream) is ArmoredInputStream)
                        {
                            ArmoredInputStream armoredInputStream = (ArmoredInputStream)(inStream);
                            if (armoredInputStream.IsClearText())
                            {
                                ClearSignedHelper chelper = new ClearSignedHelper();
                                chelper.simpleExtract(armoredInputStream, outputStream);
                                // The output is decoded as UTF-8, no matter what encoding the
                                // literal data was written with.
                                return BaseLib.UTF8GetString(outputStream.ToArray());
                            }        
                        }
                        PgpObjectFactory pgpF = new PgpObjectFactory(inStream);
                        // On this path an IOException from the first read is not wrapped as
                        // NonPGPDataException.
                        PgpObject pgp = pgpF.NextPgpObject();

                        // the first object might be a PGP marker packet.
                        if (pgp is PgpMarker)
                        {
                            pgp = pgpF.NextPgpObject();
                        }

                        bool integrityIntact = false;
                        if (pgp is PgpEncryptedDataList)
                        {
                            PgpEncryptedDataList encList = (PgpEncryptedDataList)pgp;
                            // The key store is given and the key stream is null, so the decryption
                            // key is looked up in the store.
                            ParseEncryptedData(encList, false, out integrityIntact, keyStore, null, privateKeyPassword, null, outputStream);
                        }
                        else if (pgp is PgpCompressedData)
                        {
                            PgpCompressedData cData = (PgpCompressedData)pgp;
                            // Compressed content gets the key store as well, so encrypted packets
                            // nested inside can be decrypted too.
                            ParseCompressedData(cData, false, out integrityIntact, keyStore, null, outputStream);
                        }
                        else if (pgp is PgpOnePassSignatureList)
                        {
                            PgpOnePassSignatureList signList = (PgpOnePassSignatureList)pgp;
                            ParseSignedData(signList, pgpF, null, null, outputStream);
                        }
                        else if (pgp is PgpSignatureList)
                        {
                            PgpSignatureList signList = (PgpSignatureList)pgp;
                            ParseSignedDataVersion3(signList, pgpF, null, null, outputStream);
                        }
                        else if (pgp is PgpLiteralData)
                        {
                            PgpLiteralData literalDataObj = (PgpLiteralData)pgp;
                            ParseLiteralData(literalDataObj, outputStream);
                        }
                        else if (pgp == null)
                        {
                            throw new Exceptions.NonPGPDataException("The supplied data is not a valid OpenPGP message");
                        }
                        else
                        {
                            throw new Exceptions.NonPGPDataException("Unknown message format: " + pgp);
                        }

                        return BaseLib.UTF8GetString(outputStream.ToArray());
                    }
                }
            }
            catch (PgpException pe)
            {
                throw BaseLib.newPGPException(pe);
            }
        }

        #region passphrase methods
        public string DecryptStringPBE(string encryptedString, string password)
        {
            using (var encryptedPGPStream = new MemoryStream(BaseLib.AsciiGetBytes(encryptedString)))
            using (var outputStream = new MemoryStream(1048576))
            { 
                DecryptStreamPBE(encryptedPGPStream, password, outputStream);
                // The string is read from the stream object itself rather than from ToArray(),
                // unlike the other DecryptString methods.
                return BaseLib.UTF8GetString(outputStream);
            }
        }
        #endregion passphrase
        public string DecryptString(string encryptedString, Stream privateKeyStream, string privateKeyPassword)
        {
            try
            {
                using (Stream encryptedPGPStream = new MemoryStream(BaseLib.AsciiGetBytes(encryptedString)))
                {
                    using (Stream inStream = PgpUtilities.GetDecoderStream(encryptedPGPStream))
                    using (MemoryStream outputStream = new MemoryStream(1048576))
                    {
                        // This is the same clear-signed shortcut as the key store overload: the
                        // content is extracted and no signature is checked.
                        if((inStream) is ArmoredInputStream)
                        {
                             ArmoredInputStream armoredInputStream = (ArmoredInputStream)(inStream);
                            if (armoredInputStream.IsClearText())
                            {
                                ClearSignedHelper chelper = new ClearSignedHelper();
                                chelper.simpleExtract(armoredInputStream, outputStream);
                                return BaseLib.UTF8GetString(outputStream.ToArray());
                            }        
                        }
                        PgpObjectFactory pgpF = new PgpObjectFactory(inStream);
                        PgpObject pgp = null;

                        try
                        {
                            pgp = pgpF.NextPgpObject();
                        }
                        catch (IOException ioe)
                        {
                            throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioe);
                        }

                        // the first object might be a PGP marker packet.
                        if (pgp is PgpMarker)
                        {
                            pgp = pgpF.NextPgpObject();
                        }

                        bool integrityIntact = false;
                        if (pgp is PgpEncryptedDataList)
                        {
                            PgpEncryptedDataList encList = (PgpEncryptedDataList)pgp;
                            ParseEncryptedData(encList, false, out integrityIntact, null, privateKeyStream, privateKeyPassword, null, outputStream);
                        }
                        else if (pgp is PgpCompressedData)
                        {
                            PgpCompressedData cData = (PgpCompressedData)pgp;
                            // Here compressed content gets no key store and no key stream, so it
                            // is parsed with no key source.
                            ParseCompressedData(cData, false, out integrityIntact, null, null, outputStream);
                        }
                        else if (pgp is PgpOnePassSignatureList)
                        {
                            PgpOnePassSignatureList signList = (PgpOnePassSignatureList)pgp;
                            ParseSignedData(signList, pgpF, null, null, outputStream);
                        }
                        else if (pgp is PgpSignatureList)
                        {
                            PgpSignatureList signList = (PgpSignatureList)pgp;
                            ParseSignedDataVersion3(signList, pgpF, null, null, outputStream);
                        }
                        else if (pgp is PgpLiteralData)
                        {
                            PgpLiteralData literalDataObj = (PgpLiteralData)pgp;
                            ParseLiteralData(literalDataObj, outputStream);
                        }
                        else if (pgp == null)
                        {
                            throw new NonPGPDataException("The supplied data is not a valid OpenPGP message");
                        }
                        else
                        {
                            throw new NonPGPDataException("Unknown message format: " + pgp);
                        }

                        return BaseLib.UTF8GetString(outputStream.ToArray());
                    }
                }
            }
            catch (PgpException pe)
            {
                throw BaseLib.newPGPException(pe);
            }
        }
        public string DecryptString(string encryptedString, FileInfo privateKeyFile, string privateKeyPassword)
        {
            using (Stream privateKeyStream = privateKeyFile.OpenRead())
            { 
                return DecryptString(encryptedString, privateKeyStream, privateKeyPassword);
            }
        }
        /// <summary>
        /// Encrypts a file using a OpenPGP public key
        /// </summary>
        /// <param name="dataFileName">name of the file we expect to encrypt</param>
        /// <param name="publicKeyFileName">file containing the public key</param>
        /// <param name="outputFileName">output file name we expect to save the encrypted file to</param>
        /// <param name="asciiArmor">do we expect to output the encrypted file as "text"</param>
        /// <param name="withIntegrityCheck">should we reject corrupted encrypted files</param>
        [Obsolete("Use EncryptFilePBE instead")]
        public void EncryptFile(string dataFileName, string publicKeyFileName, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            // This keeps the obsolete name working by forwarding to EncryptFilePBE with the same
            // arguments.
            EncryptFilePBE(dataFileName, publicKeyFileName, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
        }
        #region passphrase methods
        public void EncryptFilePBE(string dataFileName, string publicKeyFileName, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            using (Stream publicKeyStream = File.OpenRead(publicKeyFileName))
            { 
                EncryptFilePBE(dataFileName, publicKeyStream, passphrase, outputFileName, asciiArmor, withIntegrityCheck);
            }
        }
        /// <summary>
        /// Encrypts a file using a OpenPGP public key
        /// </summary>
        /// <param name="dataFileName">name of the file we expect to encrypt</param>
        /// <param name="publicKeyStream">stream containing the public key</param>
        /// <param name="outputFileName">output file name we expect to save the encrypted file to</param>
        /// <param name="asciiArmor">do we expect to output the encrypted file as "text"</param>
        /// <param name="withIntegrityCheck">should we reject corrupted encrypted files</param>
        /// <returns>method does not return any value</returns>
        public void EncryptFilePBE(string dataFileName, Stream publicKeyStream, string passphrase, string outputFileName, bool asciiArmor, bool withIntegrityCheck)
        {
            try
            {
                // The output file is created before the data file is opened. If the data file is
                // missing, an empty output file is left behind, because only a PgpException
                // deletes it.
                using (Stream outputStream = File.Create(outputFileName))
                {
                    using(Stream dataStream = File.OpenRead(dataFileName)) 
                    { 
                        FileInfo dataFileInfo = new FileInfo(dataFileName);
                        // Only the file name, without its folder, is stored in the literal packet.
                        string fileName = dataFileInfo.Name;

                        EncryptStreamPBE(dataStream, fileName, publicKeyStream, passphrase, outputStream, asciiArmor, withIntegrityCheck);
                    }
                }
            }
            catch (PgpException pe)
            {
                // A PgpException removes the incomplete output file before the exception is
                // rethrown.
                File.Delete(outputFileName);
                throw BaseLib.newPGPException(pe);
            }
        }

        /// <summary>
        /// Encrypts a a stream of data using a PGP public key
        /// </summary>
        /// <param name="fileNameLabel">the expected file name that will be embedded in the data</param>
        /// <param name="dataStream">stream containing the data</param>
        /// <param name="publicKeyStream">stream containing the public key</param>
        /// <param name="outputStream">the stream where encrypted data should be written to</param>
        /// <param name="asciiArmor">should the output be Ascii Armored (can be safely displayed in email clients)</param>
        /// <param name="withIntegrityCheck">should decryption check for data corruption </param>
        /// returns method does not return any value</returns>
        public void EncryptStreamPBE(Stream dataStream, string fileNameLabel, Stream publicKeyStream, string passphrase, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            // When armoring, outputStream is swapped for an ArmoredOutputStream over the caller's
            // stream, and the finally block closes that wrapper, not the caller's stream. Closing
            // the wrapper writes the armor footer, so it has to happen after every inner generator
            // is closed.
            Stream originalOutputStream = null;
            // A null or empty label becomes CONSOLE. This is the name the decrypt methods give
            // back when the message does not name a real file.
            if (fileNameLabel == null || String.Empty.Equals(fileNameLabel))
            {
                fileNameLabel = CONSOLE;
            }
            // The caller's stream is kept, and from here on all output goes through the armor
            // wrapper.
            if (asciiArmor)
            {
                originalOutputStream = outputStream;
                outputStream = new ArmoredOutputStream(originalOutputStream);
                SetAsciiVersionHeader(outputStream);
            }
            try
            {
				PgpPublicKey encKey = null;
				// This is the fallback cipher, taken from the configured setting by its name. It
				// is replaced below when a public key is available.
				SymmetricKeyAlgorithmTag symetricCypher = ParseSymmetricAlgorithm(this.cypher.ToString());

                // When publicKeyStream is null, only the passphrase is used and the configured
                // cipher and compression stay in effect.
                if (publicKeyStream != null)
                {
					encKey = ReadPublicKeyForEncryption(publicKeyStream);
					// When a public key is given, the cipher stated in the key's preferences
					// replaces the configured one, so this.cypher only applies to passphrase-only
					// messages.
					symetricCypher = PreferredCypher(encKey);
                }

                // public key is added to the list below, if available. if password is not provided then only the public key will be able to decrypt
				PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(symetricCypher, withIntegrityCheck, new Org.BouncyCastle.Security.SecureRandom());
                
                if (encKey != null)
                {
					encryptedDataGenerator.AddMethod(encKey);
				}

                // The passphrase is added as a method when provided. With a key present, either the key
                // or the passphrase can decrypt the message. A null passphrase leaves only the key.
                if (passphrase != null)
                {
                    encryptedDataGenerator.AddMethod(passphrase.ToCharArray());
                }

                // The inner streams are nested as literal inside compressed inside encrypted. Each
                // one must be closed before the one around it, or its trailing packet data is
                // lost. The using blocks close the literal stream first, then
                // compressedDataGenerator.Close() closes the compressed layer, and leaving this
                // using closes the encrypted layer last.
                using (Stream encryptedOut = encryptedDataGenerator.Open(outputStream, new byte[1048576]))
                {
                    CompressionAlgorithmTag compressionAlgorithm = ParseCompressionAlgorithm(this.compression.ToString());
                    if (encKey != null)
                    {
						// As with the cipher, the key's preferred compression replaces
						// this.compression when a key is present.
						compressionAlgorithm = PreferredCompression(encKey);
					}
					PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compressionAlgorithm);
                    PgpLiteralDataGenerator dataGenerator = new PgpLiteralDataGenerator();

                    // With Uncompressed, the literal packet is written straight into the encrypted
                    // stream, and no compressed packet wraps it.
                    if (compressionAlgorithm.Equals(CompressionAlgorithmTag.Uncompressed))
                    {
                        using (Stream pOut = dataGenerator.Open(encryptedOut,
                                GetContentType(), fileNameLabel, DateTime.UtcNow, new byte[1048576]))
                        {
                            BaseLib.PipeAll(dataStream, pOut);
                        }
                    }
                    else
                    {
                        using (Stream pOut = dataGenerator.Open(compressedDataGenerator.Open(encryptedOut),
                                 GetContentType(), fileNameLabel, DateTime.UtcNow, new byte[1048576]))
                        {
                            BaseLib.PipeAll(dataStream, pOut);
                        }
                        // The compressed layer is closed here, before encryptedOut is disposed, so
                        // its final block lands inside the encrypted packet.
                        compressedDataGenerator.Close();
                    }
                }
            }
            catch (PgpException pe)
            {
                throw BaseLib.newPGPException(pe);
            }
            finally
            {
                if (asciiArmor)
                {
                    BaseLib.CloseAsciiStream(outputStream);
                }
            }
        }
        /// <summary>
        /// Encrypts a a stream of data using a passphrase
        /// </summary>
        /// <param name="dataStream">the input data to encrypt</param>
        /// <param name="outputStream">the stream where encrypted data should be written to</param>
        /// <param name="asciiArmor">should the output be Ascii Armored (can be safely displayed in email clients)</param>
        /// returns method does not return any value</returns>
        public void EncryptStreamPBE(Stream dataStream, string fileNameLabel, string passphrase, Stream outputStream, bool asciiArmor)
        {
            // This overload writes without an integrity check, because withIntegrityCheck is
            // false.
            EncryptStreamPBE(dataStream, fileNameLabel, passphrase, outputStream, asciiArmor, false);
        }
        /// <summary>
        /// Encrypts a a stream of data using a passphrase
        /// </summary>
        /// <param name="dataStream">the input data to encrypt</param>
        /// <param name="outputStream">the stream where encrypted data should be written to</param>
        /// <param name="asciiArmor">should the output be Ascii Armored (can be safely displayed in email clients)</param>
        /// <param name="withIntegrityCheck">should decryption check for data corruption</param>
        /// returns method does not return any value</returns>
        public void EncryptStreamPBE(Stream dataStream, string fileNameLabel, string passphrase, Stream outputStream, bool asciiArmor,
            bool withIntegrityCheck)
        {
            Stream originalOutputStream = null;
            if (fileNameLabel == null || String.Empty.Equals(fileNameLabel))
            {
                fileNameLabel = CONSOLE;
            }
            if (asciiArmor)
            {
                originalOutputStream = outputStream;
                outputStream = new ArmoredOutputStream(originalOutputStream);
                SetAsciiVersionHeader(outputStream);
            }
            try
            {
                // With a passphrase only, the configured cipher is always used, since no key
                // preferences exist.
                SymmetricKeyAlgorithmTag symetricCypher = ParseSymmetricAlgorithm(this.cypher.ToString());
                PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(symetricCypher, withIntegrityCheck, new Org.BouncyCastle.Security.SecureRandom()); 
                // A null passphrase fails here with a NullReferenceException.
                encryptedDataGenerator.AddMethod(passphrase.ToCharArray());
                using (Stream encryptedOut = encryptedDataGenerator.Open(outputStream, new byte[1048576]))
                {
                    // The configured compression is always used here. Uncompressed leaves out the
                    // compressed packet below.
                    CompressionAlgorithmTag compressionAlgorithm = ParseCompressionAlgorithm(this.compression.ToString());
                    
					PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(compressionAlgorithm);
                    PgpLiteralDataGenerator dataGenerator = null;
                    
					dataGenerator = new PgpLiteralDataGenerator();

                    if (compressionAlgorithm.Equals(CompressionAlgorithmTag.Uncompressed))
                    {
                        using (Stream pOut = dataGenerator.Open(encryptedOut,
                                GetContentType(), fileNameLabel, DateTime.UtcNow, new byte[1048576]))
                        {
                            BaseLib.PipeAll(dataStream, pOut);
                        }
                    }
                    else
                    {
                        using (Stream pOut = dataGenerator.Open(compressedDataGenerator.Open(encryptedOut), 
                                GetContentType(), fileNameLabel, DateTime.UtcNow, new byte[1048576]))
                        {
                            BaseLib.PipeAll(dataStream, pOut); 
                        }
                        // The compressed layer is closed before encryptedOut is disposed, so its
                        // data ends up inside the encrypted packet.
                        compressedDataGenerator.Close();
                    }
                }
            }
            catch (PgpException pe)
            {
                throw BaseLib.newPGPException(pe);
            }
            finally
            {
                // Closing the armor wrapper writes the footer. It runs even after a failure, and
                // only when armoring was requested.
                if (asciiArmor)
                {
                    BaseLib.CloseAsciiStream(outputStream);
                }
            }
        }
        /// <summary>
        /// Encrypts a a stream of data using a passphrase
        /// </summary>
        /// <param name="dataStream">the input data to encrypt</param>
        /// <param name="publicKeyStream">stream containing the public key</param>
        /// <param name="outputStream">the stream where encrypted data should be written to</param>
        /// <param name="asciiArmor">should the output be Ascii Armored (can be safely displayed in email clients)</param>
        /// <param name="withIntegrityCheck">should decryption check for data corruption</param>
        /// returns method does not return any value</returns>
        [Obsolete("Please use the overloaded method that expects a file name label as a second parameter")]
        public void EncryptStreamPBE(Stream dataStream, Stream publicKeyStream, string passphrase, Stream outputStream, bool asciiArmor, bool withIntegrityCheck)
        {
            // The label is fixed to CONSOLE, so decrypting the result returns CONSOLE rather than
            // a file name.
            EncryptStreamPBE(dataStream, CONSOLE, publicKeyStream, passphrase, outputStream, asciiArmor, withIntegrityCheck);
        }
        #endregion passphrase
    }
}

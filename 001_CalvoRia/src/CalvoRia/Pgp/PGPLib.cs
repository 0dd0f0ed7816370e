namespace CalvoRia.Pgp {
    using System;
    using System.IO;

    using CalvoRia.BC;
    using CalvoRia.Pgp.Logging;
    using CalvoRia.Pgp.Exceptions;
    using Org.BouncyCastle.Bcpg.OpenPgp;
    using Org.BouncyCastle.Bcpg;
    using Org.BouncyCastle.Security;

    /// <summary>
    /// Main library class that encapsulates all encryption/decryption operations
    /// </summary>
    [Serializable]
    public partial class PGPLib {
        static void ShowNagDialog() {

        }

        #region version magic
        /// <summary>
        /// This holds the numeric value of the Bouncy Castle RsaSign public key algorithm tag,
        /// taken as an int.
        /// </summary>
        internal const int LEGACY_RSA_KEY = (int)Org.BouncyCastle.Bcpg.PublicKeyAlgorithmTag.RsaSign;
        #endregion

        private HashAlgorithm hash;
        private CompressionAlgorithm compression = CompressionAlgorithm.ZIP;
        private CypherAlgorithm cypher = CypherAlgorithm.CAST5;

        private bool useExpiredKeys = false;
        private bool useRevokedKeys = false;

        private string asciiVersionHeader;
        private ContentDataType dataType;

        /// <summary>
        /// avoid process dead locks due to memory overflow
        /// </summary>
        internal const int MAX_INMEMORY_FILE_SIZE = 32 * 1024 * 1024;

        public const string CONSOLE = "_CONSOLE";

        /// <summary>
        /// default constructor
        /// </summary>
        public PGPLib() {
            ShowNagDialog();
            // The default armor version header is read from the "version" private static field of
            // ArmoredOutputStream through reflection. A throwaway instance over an empty
            // MemoryStream is built only to pass to the helper. The value obtained here is what
            // SetAsciiVersionHeader writes, unless AsciiVersionHeader is set later.
            asciiVersionHeader = (String)CalvoRia.Util.ReflectionUtils.GetPrivateStaticField(new ArmoredOutputStream(new MemoryStream()), "version"); 
        }

        /// <summary>
        /// <see cref="LogEventArgs"/>
        /// </summary>
        public event EventHandler<LogEventArgs> LogMessageEvent;

        public string AsciiVersionHeader { 
            get { 
                // The getter returns the full header line, with the "Version: " prefix added. The
                // setter takes only the bare value, so getting and then setting back adds the
                // prefix to the stored value.
                return "Version: " +asciiVersionHeader; 
            } 
            set { 
                asciiVersionHeader = value; 
            } 
        }

        /// <summary>
        /// exposed only for Unit Tests
        /// not a public API function
        /// </summary>
        internal void SetAsciiVersionHeader(Stream s)
        {
            // Only armored output carries headers, so any other stream type is left untouched and
            // the call does nothing.
            if (s is ArmoredOutputStream) {
                ((ArmoredOutputStream)s).SetHeader("Version", asciiVersionHeader);
            }
        }


        /// <summary>
        ///  Use Text when you are encrypting/signing only text files. 
        ///  ATTENTION: this will corrupt encrypted binaries. 
        /// </summary>
        public ContentDataType ContentType {
            get { return dataType; } 
            set { dataType = value; } 
        }

        /// <summary>
        /// Default hashing algorithm to be used for signing. 
        /// The hashing algorithm to be used is included in every signature,
        /// so there is no need for the verifying party to know what was used
        /// </summary>
        public HashAlgorithm Hash {
            get { return hash; } 
            set { hash = value; }
        }

        /// <summary>
        /// Default compression to be used when encrypting and signing. 
        /// </summary>
        public CompressionAlgorithm Compression {
            get { return compression; } 
            set { compression = value; }
        }  

        /// <summary>
        /// Default cypher algorithms to be used when encrypting and signing. 
        /// The algorithms to be used are included in every encrypted file,
        /// so there is no need for the recipient to know what was use to encrypt the file. 
        /// </summary>
        public CypherAlgorithm Cypher {
            get { return cypher; } 
            set { cypher = value; }
        }

        /// <summary>
        /// If this option is turned ON expired keys will be used for encryption and verification
        /// </summary>
        public bool UseExpiredKeys { 
            get { return useExpiredKeys; } 
            set { useExpiredKeys = value; }
        }

        /// <summary>
        /// If this option is turned ON revoked keys will be used for encryption and verification
        /// </summary>
        public bool UseRevokedKeys { 
            get { return useRevokedKeys; } 
            set { useRevokedKeys = value; }
        }

        /// <summary>
        /// Signs (including files that do not contain text) a file 
        /// and stores it in ASCII format. This can be used to sign binary files, executable files, text files. But is mostly used for binary files.
        /// </summary>
        /// <param name="inputFile">File to be signed.</param>
        /// <param name="privateKeyFile">KeyRing containg the Key to sign with.</param>
        /// <param name="privateKeyPassword"> Password for the Private Key.</param> 
        /// <param name="hashingAlgorithm">Hashing algorithm to be used for signing.</param>
        /// <param name="outputFile">Signed output file</param>
        /// <exception cref="KeyException">If there's a problem reading or using the keys </exception>
        /// <exception cref="FileNotFoundException"> If one of the input files (inputFile, keysFile) cannot be found</exception>
        /// <exception cref="IOException"> If there are problems reading the input streams</exception>
        /// <exception cref="ArgumentNullException"> If one of the parameters is null</exception>
        public void ClearSignFile(
            FileInfo inputFile, 
            FileInfo privateKeyFile, 
            string privateKeyPassword, 
            HashAlgorithm hashingAlgorithm, 
            FileInfo outputFile) 
        {
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }
            if (inputFile == null)
            {
                throw new ArgumentNullException("inputFile");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }

            // The enum is passed by name through ToString() so that the string overload can parse
            // it with ParseHashAlgorithm. That overload then falls back to Sha256 if the name is
            // not recognised.
            ClearSignFile(inputFile.FullName, 
                privateKeyFile.FullName,
                privateKeyPassword,
                hashingAlgorithm.ToString(), 
                outputFile.FullName);
        }

        /// <summary>
        /// Signs (including files that do not contain text) a file 
        /// and stores it in ASCII format. This can be used to sign binary files, executable files, text files. But is mostly used for binary files.
        /// </summary>
        /// <param name="inputFile">File to be signed.</param>
        /// <param name="privateKeyFile">KeyRing containg the Key to sign with.</param>
        /// <param name="privateKeyPassword"> Password for the Private Key.</param> 
        /// <param name="hashingAlgorithm">Hashing algorithm to be used for signing.</param>
        /// <param name="outputFile">Signed output file</param>
        /// <exception cref="KeyException">If there's a problem reading or using the keys </exception>
        /// <exception cref="FileNotFoundException"> If one of the input files (inputFile, keysFile) cannot be found</exception>
        /// <exception cref="IOException"> If there are problems reading the input streams</exception>
        public void ClearSignFile(
            String inputFile, 
            String privateKeyFile, 
            string privateKeyPassword, 
            HashAlgorithm hashingAlgorithm, 
            String outputFile) 
        {
            // This forwards the enum name as a string, so every file-based clear-sign path goes
            // through the same parsing and fallback.
            this.ClearSignFile(inputFile, privateKeyFile, privateKeyPassword, hashingAlgorithm.ToString(), outputFile);
        }        

        /// <summary>
        /// Default API call for clear-sign file signing that uses strings instead of FileInfos
        /// </summary>
        /// <exception cref="KeyException">If there's a problem reading or using the keys </exception>
        /// <exception cref="FileNotFoundException"> If one of the input files (inputFile, keysFile) cannot be found</exception>
        /// <exception cref="IOException"> If there are problems reading the input streams</exception>
        public void ClearSignFile(string inputFileName, string privateKeyFileName, string privateKeyPassword, string hashingAlgorithm, string outputFileName) {
            try {
                // The input is opened first, then the key file, then the output. A missing input
                // or key file therefore fails before File.Create truncates or creates the output
                // file.
                using (Stream inputStream = File.OpenRead(inputFileName)) {
                    using (Stream privateKeyStream = File.OpenRead(privateKeyFileName)) {
                        using (Stream outputStream = File.Create(outputFileName)) {                    

                            // ParseHashAlgorithm signals an unrecognised name with a value below
                            // zero. Such a value is replaced with Sha256 rather than rejected, so
                            // an unknown name still produces a signature.
                            var hashing = ParseHashAlgorithm(hashingAlgorithm);
                            if (hashing < 0)
                                hashing = HashAlgorithmTag.Sha256;

                            var clearSignHelper = new ClearSignedHelper();

                            // The secret key is read and unlocked before any output is written. A
                            // wrong password or unusable key fails here, while the output file is
                            // still empty.
                            var secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
                            // The password is passed again because the helper needs it to extract
                            // the private key for signing.
                            clearSignHelper.sign(inputStream, secretKey, privateKeyPassword, hashing, outputStream);
                        }
                    } // last resort to get resources back
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether opening files, reading the key or signing, removes the
                // output so that no partial signature is left behind. File.Delete does not throw
                // when the file does not exist.
                File.Delete(outputFileName); // prevent corrupted file
                // The caught exception is rethrown after cleanup, so callers still see the
                // original failure type.
                throw ex;
            }
        }

        public void ClearSignFile(string inputFileName, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, string outputFileName)
        {
            try
            {
                using (Stream inputStream = File.OpenRead(inputFileName))
                {
                    // The key ring stream is built from the key store entry that matches the user
                    // id. It is then read exactly like a key file.
                    using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId))
                    {
                        using (Stream outputStream = File.Create(outputFileName))
                        {

                            // The enum name goes through the same string parsing as the file-based
                            // overloads, keeping the Sha256 fallback consistent.
                            var hashing = ParseHashAlgorithm(hashingAlgorithm.ToString());
                            if (hashing < 0)
                                hashing = HashAlgorithmTag.Sha256;

                            var clearSignHelper = new ClearSignedHelper();

                            var secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
                            clearSignHelper.sign(inputStream, secretKey, privateKeyPassword, hashing, outputStream);
                        }
                    } // last resort to get resources back
                }
            }
            catch (Exception ex)
            {
                // This removes the partial output on any failure, as the key-file overload does.
                File.Delete(outputFileName); // prevent corrupted file
                throw ex;
            }
        }

        public void ClearSignFile(string inputFileName, KeyStore keyStore, long privateKeyId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, string outputFileName)
        {
            try
            {
                using (Stream inputStream = File.OpenRead(inputFileName))
                {
                    // The key ring stream is built from the key store entry with the given key id.
                    using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId))
                    {
                        using (Stream outputStream = File.Create(outputFileName))
                        {

                            var hashing = ParseHashAlgorithm(hashingAlgorithm.ToString());
                            if (hashing < 0)
                                hashing = HashAlgorithmTag.Sha256;

                            var clearSignHelper = new ClearSignedHelper();

                            var secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
                            clearSignHelper.sign(inputStream, secretKey, privateKeyPassword, hashing, outputStream);
                        }
                    } // last resort to get resources back
                }
            }
            catch (Exception ex)
            {
                // This removes the partial output on any failure, as the other overloads do.
                File.Delete(outputFileName); // prevent corrupted file
                throw ex;
            }
        }

        /// <summary>
        /// Version 3 signature format that is interoperable with the GNU OpenPGP implementation
        /// </summary>
        /// <param name="inputFile"></param>
        /// <param name="privateKeyFile"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="hashingAlgorithm"></param>
        /// <param name="outputFile"></param>
        public void ClearSignFileV3(
            FileInfo inputFile,
            FileInfo privateKeyFile,
            string privateKeyPassword,
            HashAlgorithm hashingAlgorithm,
            FileInfo outputFile)
        {
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }
            if (inputFile == null)
            {
                throw new ArgumentNullException("inputFile");
            }
            if (outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }

            // This delegates to the string overload, which writes the older (version 3) signature
            // format through signV3.
            ClearSignFileV3(inputFile.FullName,
                privateKeyFile.FullName,
                privateKeyPassword,
                hashingAlgorithm.ToString(),
                outputFile.FullName);
        }

        /// <summary>
        /// string-based version of clear signing that produces v3 signatures
        /// </summary>
        /// <param name="inputFile"></param>
        /// <param name="privateKeyFile"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="hashingAlgorithm"></param>
        /// <param name="outputFile"></param>
        public void ClearSignFileV3(
            String inputFile,
            String privateKeyFile,
            string privateKeyPassword,
            HashAlgorithm hashingAlgorithm,
            String outputFile)
        {
            // The enum name is forwarded as a string, so the version 3 path shares the same
            // parsing and Sha256 fallback.
            this.ClearSignFileV3(inputFile, privateKeyFile, privateKeyPassword, hashingAlgorithm.ToString(), outputFile);
        }      

        /// <summary>
        /// Clear sign a given file and save it as out (GNU OpenPGP version 3).
        /// </summary>
        /// <param name="inputFileName"></param>
        /// <param name="privateKeyFileName"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="hashingAlgorithm"></param>
        /// <param name="outputFileName"></param>
        /// <see href="http://www.ietf.org/rfc/rfc4880.txt">Section 5.2.2 on Version 3 Signature Packet Format</see>
        public void ClearSignFileV3(string inputFileName, string privateKeyFileName, string privateKeyPassword, string hashingAlgorithm, string outputFileName)
        {
            try
            {
                using (Stream inputStream = File.OpenRead(inputFileName))
                {
                    using (Stream privateKeyStream = File.OpenRead(privateKeyFileName))
                    {
                        using (Stream outputStream = File.Create(outputFileName))
                        {

                            // An unrecognised name gives a value below zero, which falls back to
                            // Sha256 just as in the current-format overloads.
                            var hashing = ParseHashAlgorithm(hashingAlgorithm);
                            if (hashing < 0)
                                hashing = HashAlgorithmTag.Sha256;

                            var clearSignHelper = new ClearSignedHelper();

                            var secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
                            // This is the only step that differs from ClearSignFile. signV3 writes
                            // the older signature packet layout.
                            clearSignHelper.signV3(inputStream, secretKey, privateKeyPassword, hashing, outputStream);
                        }
                    } // last resort to get resources back
                }
            }
            catch (Exception ex)
            {
                // This removes the partial output on any failure so that no truncated signature
                // file remains.
                File.Delete(outputFileName); // prevent corrupted file
                throw ex;
            }
        }

        /// <summary>
        /// Signs an input stream (including streams that do not contain text) 
        /// and stores it in ASCII format. This should be used to sign binary streams, executable files, text streams. But is mostly used for binary files.
        /// </summary>
        /// <param name="dataStream">A Stream that provides the data to be signed<see cref="Stream"/>. Live object must be provided.</param>
        /// <param name="privateKeyStream">A Stream that provides contains the Key to be used for signing <see cref="Stream"/>. Live object must be provided.</param>
        /// <param name="privateKeyPassword"> Password for the Private Key. All secret keys in the keyring have the same password assigned.</param>
        /// <param name="hashingAlgorithm">Hashing algorithm to be used for signing.</param>
        /// <param name="outputStream">Stream to store the output<see cref="Stream"/>. Live object must be provided.</param>
        /// <exception cref="KeyException">If there's a problem reading or using the keys </exception>
        /// <exception cref="FileNotFoundException"> If one of the input files (inputFile, keysFile) cannot be found</exception>
        /// <exception cref="IOException"> If there are problems reading the input streams</exception>
        public void ClearSignStream(
            Stream dataStream,
            Stream privateKeyStream,
            string privateKeyPassword,
            HashAlgorithm hashingAlgorithm,
            Stream outputStream) 
        {
            // Stream overloads do no argument checks of their own. Null streams fail inside the
            // key reading or signing calls.
            var hashing = ParseHashAlgorithm(hashingAlgorithm.ToString());
            if (hashing < 0)
                hashing = HashAlgorithmTag.Sha256;

            var clearSignHelper = new ClearSignedHelper();

            // The caller owns all three streams, and none of them are closed here.
            var secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
            // Output goes straight to the caller's stream. On failure whatever was already written
            // stays there, because there is no cleanup step for streams.
            clearSignHelper.sign(dataStream, secretKey, privateKeyPassword, hashing, outputStream);         
        }

        public void ClearSignStream(
            Stream dataStream,
            KeyStore keyStore,
            string privateKeyUserId,
            string privateKeyPassword,
            HashAlgorithm hashingAlgorithm,
            Stream outputStream)
        {
            var hashing = ParseHashAlgorithm(hashingAlgorithm.ToString());
            if (hashing < 0)
                hashing = HashAlgorithmTag.Sha256;

            var clearSignHelper = new ClearSignedHelper();
            // The key ring stream comes from the key store lookup by user id. It is passed
            // straight to ReadSigningSecretKey.
            var privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId);
            var secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
            clearSignHelper.sign(dataStream, secretKey, privateKeyPassword, hashing, outputStream);
        }

        public void ClearSignStream(
            Stream dataStream,
            KeyStore keyStore,
            long privateKeyId,
            string privateKeyPassword,
            HashAlgorithm hashingAlgorithm,
            Stream outputStream)
        {
            var hashing = ParseHashAlgorithm(hashingAlgorithm.ToString());
            if (hashing < 0)
                hashing = HashAlgorithmTag.Sha256;

            var clearSignHelper = new ClearSignedHelper();
            // The key ring stream comes from the key store lookup by key id.
            var privateKeyStream = createPrivateRingStream(keyStore, privateKeyId);
            var secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
            clearSignHelper.sign(dataStream, secretKey, privateKeyPassword, hashing, outputStream);
        }  

        /// <summary>
        /// Clear sign given stream and save it in the OutputStreams (GNU OpenPGP v3).
        /// </summary>
        /// <param name="privateKeyStream"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="hashingAlgorithm"></param>
        /// <see href="http://www.ietf.org/rfc/rfc4880.txt">Section 5.2.2 on Version 3 Signature Packet Format</see>
        public void ClearSignStreamV3(
            Stream dataStream,
            Stream privateKeyStream,
            string privateKeyPassword,
            HashAlgorithm hashingAlgorithm,
            Stream outputStream)
        {
            var hashing = ParseHashAlgorithm(hashingAlgorithm.ToString());
            if (hashing < 0)
                hashing = HashAlgorithmTag.Sha256;

            var clearSignHelper = new ClearSignedHelper();

            var secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
            // signV3 writes the older signature format into the caller's stream. The streams stay
            // open afterwards.
            clearSignHelper.signV3(dataStream, secretKey, privateKeyPassword, hashing, outputStream);
        }

        public void ClearSignStreamV3(
            Stream dataStream,
            KeyStore keyStore,
            string privateKeyUserId,
            string privateKeyPassword,
            HashAlgorithm hashingAlgorithm,
            Stream outputStream)
        {
            var hashing = ParseHashAlgorithm(hashingAlgorithm.ToString());
            if (hashing < 0)
                hashing = HashAlgorithmTag.Sha256;

            var clearSignHelper = new ClearSignedHelper();
            var privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId);
            var secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
            clearSignHelper.signV3(dataStream, secretKey, privateKeyPassword, hashing, outputStream);
        }

        public void ClearSignStreamV3(
            Stream dataStream,
            KeyStore keyStore,
            long privateKeyId,
            string privateKeyPassword,
            HashAlgorithm hashingAlgorithm,
            Stream outputStream)
        {
            var hashing = ParseHashAlgorithm(hashingAlgorithm.ToString());
            if (hashing < 0)
                hashing = HashAlgorithmTag.Sha256;

            var clearSignHelper = new ClearSignedHelper();
            var privateKeyStream = createPrivateRingStream(keyStore, privateKeyId);
            var secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
            clearSignHelper.signV3(dataStream, secretKey, privateKeyPassword, hashing, outputStream);
        }

        public string ClearSignString(string stringToSign, 
                                      Stream privateKeyStream, 
                                      string privateKeyPassword, 
                                      HashAlgorithm hashingAlgorithm) {
            String result = null;

            var secretKey  = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
            // The string overloads pass the parsed hash value to the helper as is, with no Sha256
            // substitution step here.
            var hashing = ParseHashAlgorithm(hashingAlgorithm.ToString());

            var clearSignHelper = new ClearSignedHelper();
            // The helper returns the whole clear-signed text, meaning the armor headers, the
            // signed text and the signature block, as one string.
            result = clearSignHelper.sign(stringToSign, secretKey, privateKeyPassword, hashing);

            return result;
        }

        public string ClearSignString(string stringToSign,
                                      KeyStore keyStore,
                                      string privateKeyUserId,
                                      string privateKeyPassword,
                                      HashAlgorithm hashingAlgorithm)
        {
            String result = null;
            // The key ring stream built from the key store is disposed when signing ends, because
            // it is created here rather than supplied by the caller.
            using (var privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId))
            {
                var secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
                var hashing = ParseHashAlgorithm(hashingAlgorithm.ToString());

                var clearSignHelper = new ClearSignedHelper();
                result = clearSignHelper.sign(stringToSign, secretKey, privateKeyPassword, hashing);
            }

            return result;
        }

        public string ClearSignString(string stringToSign,
                                      KeyStore keyStore,
                                      long privateKeyId,
                                      string privateKeyPassword,
                                      HashAlgorithm hashingAlgorithm)
        {
            String result = null;
            using (var privateKeyStream = createPrivateRingStream(keyStore, privateKeyId))
            {
                var secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
                var hashing = ParseHashAlgorithm(hashingAlgorithm.ToString());

                var clearSignHelper = new ClearSignedHelper();
                result = clearSignHelper.sign(stringToSign, secretKey, privateKeyPassword, hashing);
            }

            return result;
        }  

        public string ClearSignString(string stringToSign, 
                                      FileInfo privateKeyFile, 
                                      string privateKeyPassword, 
                                      HashAlgorithm hashingAlgorithm) {
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }

            // The FileInfo is reduced to its full path so that the string overload opens and
            // disposes the key file.
            return ClearSignString(stringToSign, privateKeyFile.FullName, privateKeyPassword, hashingAlgorithm);
        }

        public string ClearSignString(
            String stringToSign,
            String privateKeyFileName, 
            string privateKeyPassword, 
            HashAlgorithm hashingAlgorithm)
        {
            String result = null;
            using (Stream privateKeyStream = File.OpenRead(privateKeyFileName))
            {
                var secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
                var hashing = ParseHashAlgorithm(hashingAlgorithm.ToString());

                var clearSignHelper = new ClearSignedHelper();
                result = clearSignHelper.sign(stringToSign, secretKey, privateKeyPassword, hashing);
            }

            return result;
        }

        /// <summary>
        /// Clear sign a given string (GNU OpenPGP version 3).
        /// </summary>
        /// <param name="stringToSign"></param>
        /// <param name="privateKeyFile"></param>
        /// <param name="privateKeyPassword"></param>
        /// <param name="hashingAlgorithm"></param>
        /// <returns>Version 3 signed string</returns>
        public string ClearSignStringV3(string stringToSign,
                                  FileInfo privateKeyFile,
                                  string privateKeyPassword,
                                  HashAlgorithm hashingAlgorithm) {
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }

            String result = null;
            // The key file is opened from the FileInfo and closed once the signature string is
            // built.
            using (Stream privateKeyStream = privateKeyFile.OpenRead())
            {
                var secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
                var hashing = ParseHashAlgorithm(hashingAlgorithm.ToString());

                var clearSignHelper = new ClearSignedHelper();
                result = clearSignHelper.signV3(stringToSign, secretKey, privateKeyPassword, hashing);
            }

            return result;
        }

        public string ClearSignStringV3(string stringToSign, string privateKeyFileName, string privateKeyPassword, HashAlgorithm hashingAlgorithm) {
            // The result starts as String.Empty here, but it is always overwritten by signV3 or
            // left unreturned when an exception is thrown.
            String result = String.Empty;
            using (Stream privateKeyStream = File.OpenRead(privateKeyFileName))
            {
                var secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
                var hashing = ParseHashAlgorithm(hashingAlgorithm.ToString());

                var clearSignHelper = new ClearSignedHelper();
                result = clearSignHelper.signV3(stringToSign, secretKey, privateKeyPassword, hashing);
            }

            return result;
        }

        public string ClearSignStringV3(string stringToSign, Stream privateKeyStream, string privateKeyPassword, HashAlgorithm hashingAlgorithm) {
            var secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
            var hashing = ParseHashAlgorithm(hashingAlgorithm.ToString());

            var clearSignHelper = new ClearSignedHelper();
            // The caller's key stream is read but not closed.
            return clearSignHelper.signV3(stringToSign, secretKey, privateKeyPassword, hashing);
        }

        public string ClearSignStringV3(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            String result = null;
            using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId))
            {
                var secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
                var hashing = ParseHashAlgorithm(hashingAlgorithm.ToString());

                var clearSignHelper = new ClearSignedHelper();
                result = clearSignHelper.signV3(stringToSign, secretKey, privateKeyPassword, hashing);
            }

            return result;
        }

        public string ClearSignStringV3(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            String result = null;
            using (Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId))
            {
                var secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);
                var hashing = ParseHashAlgorithm(hashingAlgorithm.ToString());

                var clearSignHelper = new ClearSignedHelper();
                result = clearSignHelper.signV3(stringToSign, secretKey, privateKeyPassword, hashing);
            }

            return result;
        }  

        /// <summary>
        /// Use this method to decrypt and verify an OpenPGP encrypted stream. 
        /// </summary>
        /// <param name="encryptedStream">A Stream that provides the data to be decrypted<see cref="Stream"/>. Live object must be provided.</param>
        /// <param name="privateKeyStream">A stream containing the private key that can be used to decrypt the 
        /// content of the encrypted input (<paramref name="encryptedStream"/>)stream<see cref="Stream"/>. Live object must be provided.</param>
        /// <param name="privateKeyPassword">Password for the private key.</param> 
        /// <param name="senderPublicKeyStream">Stream containing the public key of the sender of the OpenPGP encrypted message. Live object must be provided.</param>
        /// <param name="outputStream">The output stream where the decrypted data will be saved. Live object must be provided.</param>
        /// <returns>false if there's a signature verification error or the message is not signed</returns>
        /// <exception cref="PGPException"> If there's a general OpenPGP Exception. </exception>
        /// <exception cref="KeyException">If there's a problem reading or using the keys</exception>
        /// <exception cref="IOException">If there's a problem with one of the arguments</exception>
        /// <remarks>
        ///     This method will decrypt and verifies the signature. The result value indicates 
        ///     whether the signature was OK or not. To check whether the message was actually 
        ///     encrypted you must call DecryptStream or DecryptSignStream
        /// </remarks> 
        public bool DecryptAndVerifyStream(Stream encryptedStream, 
                                           Stream privateKeyStream, 
                                           string privateKeyPassword, 
                                           Stream senderPublicKeyStream, 
                                           Stream outputStream) 
        {

            // GetDecoderStream inspects the start of the input. It wraps the input in an
            // ArmoredInputStream when it is ASCII armored and otherwise returns a stream over the
            // binary data.
            Stream decodedStream = PgpUtilities.GetDecoderStream(encryptedStream);

            if (decodedStream is ArmoredInputStream)
            {
                var armoredInputStream = (ArmoredInputStream)decodedStream;

                // A clear-signed message is armored text and not a packet sequence, so it must be
                // diverted to the clear-signed verifier before PgpObjectFactory tries to parse it.
                if (armoredInputStream.IsClearText())
                {
                    var clearSignedHelper = new ClearSignedHelper();
                    // The key store argument is null, so the verifier looks up the signer in
                    // senderPublicKeyStream. The private key is not needed because clear-signed
                    // text is not encrypted.
                    return clearSignedHelper.verify(armoredInputStream, null, senderPublicKeyStream, outputStream);
                }
            }
            try {              

                var pgpFact = new PgpObjectFactory(decodedStream);
                object pgpObject = null;
                try
                {
                    // An IOException on the first packet means the input is not a packet stream at
                    // all. It is reported as NonPGPDataException instead.
                    pgpObject = pgpFact.NextPgpObject();
                }
                catch (IOException ex)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ex);
                }
                // A marker packet carries no content and may come first, so it is skipped once and
                // the following packet is examined in its place.
                if (pgpObject is PgpMarker)
                {
                    pgpObject = pgpFact.NextPgpObject();
                }

                // The parse helpers set this flag through their out parameter. The method returns
                // true only when the flag ends up set.
                var bObjectMoved = false; //indicates if the object is recognized
                if (pgpObject is PgpEncryptedDataList)
                {
                    var encryptedDataList = (PgpEncryptedDataList) pgpObject;
                    // The key store is null in this overload, so the decryption key comes from
                    // privateKeyStream and the signer's key from senderPublicKeyStream.
                    ParseEncryptedData(encryptedDataList, true, out bObjectMoved, null, privateKeyStream, privateKeyPassword, senderPublicKeyStream, outputStream);                  
                }
                else if (pgpObject is PgpCompressedData)
                {
                    var cData = (PgpCompressedData)pgpObject;

                    // Compressed data needs no private key, so only the sender key source is
                    // passed on.
                    ParseCompressedData(cData, true, out bObjectMoved, null, senderPublicKeyStream, outputStream);

                }
                else if (pgpObject is PgpOnePassSignatureList)
                {
                    var pgpSignatureList = (PgpOnePassSignatureList)pgpObject;
                    // The flag is set before parsing. A signature failure returns false through
                    // the catch, while a successful parse returns true.
                    bObjectMoved = true;
                    try{
                        ParseSignedData(pgpSignatureList, pgpFact, null, senderPublicKeyStream, outputStream);

                    }catch(Org.BouncyCastle.Security.SignatureException){
                        // A bad signature is reported as a false result rather than an exception.
                        // Any data already written to outputStream stays there.
                        return false;
                    }

                }
                else if (pgpObject is PgpSignatureList)
                {
                    //this is a version 3 signature
                    var pgpSignatureList = (PgpSignatureList)pgpObject;
                    bObjectMoved = true;
                    try
                    {
                        ParseSignedDataVersion3(pgpSignatureList, pgpFact, null, senderPublicKeyStream, outputStream);

                    }
                    catch (Org.BouncyCastle.Security.SignatureException)
                    {
                        return false;
                    }
                }
                else if (pgpObject is PgpLiteralData)
                {
                    // Plain literal data carries no signature. It is written out, but the flag
                    // stays false, so the method returns false for unsigned content.
                    var ld = (PgpLiteralData)pgpObject;

                    ParseLiteralData(ld, outputStream);

                }
                else
                {
                    // Any other leading packet type is rejected rather than guessed at. The
                    // exception message includes the object's string form.
                    throw new NonPGPDataException("Unknown message format: " + pgpObject);
                }

                if (!bObjectMoved)
                {
                    return false;
                }

                return true;
            } 
            catch (Org.BouncyCastle.Security.SignatureException)
            {
                // This catches signature failures raised from the encrypted or compressed paths as
                // well, so all of them give a false result.
                return false;
            }
            catch (PgpException ex)
            {
                // Bouncy Castle PgpException is converted to the library's own exception type.
                // Other exception types pass through unchanged.
                throw BaseLib.newPGPException(ex);
            }
        }

        /// <summary>
        /// This variant takes every key from the key store: the decryption key and the signer's
        /// public key alike. The null stream arguments below rely on that.
        /// </summary>
        public bool DecryptAndVerifyStream(Stream encryptedStream,
                                           KeyStore keyStore, 
                                           string privateKeyPassword,
                                           Stream outputStream)
        {

            Stream decodedStream = PgpUtilities.GetDecoderStream(encryptedStream);

            if (decodedStream is ArmoredInputStream)
            {
                var armoredInputStream = (ArmoredInputStream)decodedStream;

                if (armoredInputStream.IsClearText())
                {
                    var clearSignedHelper = new ClearSignedHelper();
                    // The key store is passed and the public key stream is null, so the signer is
                    // looked up in the store.
                    return clearSignedHelper.verify(armoredInputStream, keyStore, null, outputStream);
                }
            }
            try
            {

                var pgpFact = new PgpObjectFactory(decodedStream);
                object pgpObject = null;
                try
                {
                    pgpObject = pgpFact.NextPgpObject();
                }
                catch (IOException ex)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ex);
                }
                if (pgpObject is PgpMarker)
                {
                    pgpObject = pgpFact.NextPgpObject();
                }

                var bObjectMoved = false; //indicates if the object is recognized
                if (pgpObject is PgpEncryptedDataList)
                {
                    var encryptedDataList = (PgpEncryptedDataList)pgpObject;
                    // The private and public key stream arguments are null, so both lookups go to
                    // the key store.
                    ParseEncryptedData(encryptedDataList, true, out bObjectMoved, keyStore, null, privateKeyPassword, null, outputStream);
                }
                else if (pgpObject is PgpCompressedData)
                {
                    var cData = (PgpCompressedData)pgpObject;

                    // Only the key store serves as the signer key source for compressed content.
                    ParseCompressedData(cData, true, out bObjectMoved, keyStore, null, outputStream);

                }
                else if (pgpObject is PgpOnePassSignatureList)
                {
                    var pgpSignatureList = (PgpOnePassSignatureList)pgpObject;
                    bObjectMoved = true;
                    try
                    {
                        // Signature checking uses public keys from the key store. A failure
                        // returns false rather than throwing.
                        ParseSignedData(pgpSignatureList, pgpFact, keyStore, null, outputStream);

                    }
                    catch (Org.BouncyCastle.Security.SignatureException)
                    {
                        return false;
                    }

                }
                else if (pgpObject is PgpSignatureList)
                {
                    //this is a version 3 signature
                    var pgpSignatureList = (PgpSignatureList)pgpObject;
                    bObjectMoved = true;
                    try
                    {
                        // The version 3 signature list is checked against key store public keys.
                        ParseSignedDataVersion3(pgpSignatureList, pgpFact, keyStore, null, outputStream);

                    }
                    catch (Org.BouncyCastle.Security.SignatureException)
                    {
                        return false;
                    }
                }
                else if (pgpObject is PgpLiteralData)
                {
                    var ld = (PgpLiteralData)pgpObject;

                    // Unsigned literal data is written out, but the result stays false because the
                    // flag is never set.
                    ParseLiteralData(ld, outputStream);

                }
                else
                {
                    throw new NonPGPDataException("Unknown message format: " + pgpObject);
                }

                if (!bObjectMoved)
                {
                    return false;
                }

                return true;
            }
            catch (Org.BouncyCastle.Security.SignatureException)
            {
                return false;
            }
            catch (PgpException ex)
            {
                throw BaseLib.newPGPException(ex);
            }
        }

        /// <summary>
        /// Use this method to decrypt and verify an OpenPGP encrypted file. 
        /// </summary>
        /// <param name="encryptedFileName">File to be decrypted</param>
        /// <param name="privateKeyFileName">KeyRing that contains the private key that can be used to decrypt the 
        /// content of the encrypted input (<paramref name="encryptedFileName"/>) stream</param>
        /// <param name="privateKeyPassword">Password for the private key</param> 
        /// <param name="publicKeyFileName">KeyRing containing the public key of the sender of the OpenPGP encrypted message</param>
        /// <param name="outputFileName">The output file where the decrypted data will be saved</param>
        /// <returns>false if there's a signature verification error or the message is not signed</returns>
        /// <exception cref="PGPException"> If there's a general OpenPGP Exception</exception>
        /// <exception cref="KeyException">If there's a problem reading or using the keys</exception>
        /// <exception cref="FileNotFoundException">If one of the files is not found</exception>
        /// <exception cref="IOException">If there's a problem with one of the arguments</exception>
        /// <remarks>
        ///     This method will decrypt and verifies the signature. The result value indicates 
        ///     whether the signature was OK or not. To check whether the message was actually 
        ///     encrypted you must call DecryptStream or DecryptSignStream
        /// </remarks>
        public bool DecryptAndVerifyFile(string encryptedFileName, string privateKeyFileName, string privateKeyPassword, string publicKeyFileName, string outputFileName) {
            try {
                // Both key files and the input are opened before the output is created, so a
                // missing input file does not create or truncate the output.
                using (Stream privateKeyStream = File.OpenRead(privateKeyFileName)) {
                    using (Stream publicKeyStream = File.OpenRead(publicKeyFileName)) {
                        using (Stream inputStream = File.OpenRead(encryptedFileName)) {
                            using (Stream outputStream = File.Create(outputFileName)) {
                                // The verification result is returned from inside the using
                                // blocks. All four streams are closed before the caller sees it.
                                return DecryptAndVerifyStream(inputStream, privateKeyStream, privateKeyPassword, publicKeyStream, outputStream);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On any exception the output is deleted so that no half-decrypted file remains. A
                // false result from a failed signature check does not pass through here, so in
                // that case the output file is kept.
                File.Delete(outputFileName); // prevent corrupted file
                throw ex;
            }
        }

        

    }
}

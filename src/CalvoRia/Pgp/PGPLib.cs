using System;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Security;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.BC;
using CalvoRia.Pgp.Logging;
using CalvoRia.Util;
using Org.BouncyCastle.X509;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// PGPLib - class providing easy to use methods for PGP key generation, message encryption, message decryption, 
    /// file and stream based encryption and decryption, key signing, file signing, validating file signatures
    /// vetting keys, patching signatures of corrupted OpenPGP keyrings, revoking keys,
    /// exporting key revocation certificates, updating the key expiration date and many more.
    /// </summary>
    /// <seealso cref="KeyStore"/>
    [Serializable]
    public partial class PGPLib
    {
        /// <summary>
        /// Gets the version info. This information is added to the Ascii armored output file
        /// </summary>
        /// <value>The version info displayed in the Ascii Armored output.</value>
        public string AsciiVersionHeader
        {
            // The getter adds the "Version: " prefix but the setter stores the value as given.
            // Reading this property and assigning the result back would therefore double the
            // prefix. Callers should set only the bare version text.
            get { return "Version: " + asciiVersionHeader;  }
            set { this.asciiVersionHeader = value;}
        }

        #region EventMethods

        /// <summary>
        /// Event for handling LOG messages from the PGPLib class
        /// </summary>
        public event EventHandler<LogEventArgs> LogMessageEvent;

        #endregion
        
        #region Private variables

        /// <summary>
        /// version header of the armored (ascii) header
        /// </summary>
        private string asciiVersionHeader;

        /// <summary>
        /// Type of the data to be encrypted/signed
        /// </summary>
        private ContentDataType dataType;

        /// <summary>
        /// Default hasing algorithm of the message
        /// </summary>
        private HashAlgorithm hash;

        /// <summary>
        /// Default compression
        /// </summary>
        private CompressionAlgorithm compression = CompressionAlgorithm.ZIP;

        /// <summary>
        /// Default cypher algorithm
        /// </summary>
        private CypherAlgorithm cypher = CypherAlgorithm.CAST5;

        /// <summary>
        /// Are we going to use expired keys
        /// </summary>
        private bool useExpiredKeys;

        /// <summary>
        /// Are we going to use revoked keys
        /// </summary>
        private bool useRevokedKeys;
        #endregion Private variables

        #region Constants

        /// <summary>
        /// How big files could be loaded into memory - 32MB is the default. 
        /// </summary>
        internal const int MAX_INMEMORY_FILE_SIZE = 32 * 1024 * 1024;

        /// <summary>
        /// Algorithm 3 is the flag which indicates that the key is RSA. 
        /// GPG reverts to this value instead of number 1
        /// </summary>
        internal const int LEGACY_RSA_KEY = 3;

        /// <summary>
        /// Name used to denote the console.
        /// </summary> 
        public const string CONSOLE = "_CONSOLE";

        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="PGPLib"/> class.
        /// </summary>
        public PGPLib()
        {
            ShowNagDialog();

            // read the default armor version header via reflection
            ArmoredOutputStream versionSourceStream = new ArmoredOutputStream(new MemoryStream());
            // This reads Bouncy Castle's private static "Version" field by name. The default
            // header then matches whatever the linked library writes. The lookup depends on that
            // private field keeping its name, and the throwaway stream exists only to supply an
            // instance for the reflection helper.
            this.asciiVersionHeader = (string)ReflectionUtils.GetPrivateStaticField(versionSourceStream, "Version");
            
        }
        #endregion Constructors

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Undoing code would harm readability. Deferring to next major version.")]
		private static void ShowNagDialog()
        {
        }

        /// <summary>
        /// This applies the configured version text to an output stream just before armored data is
        /// written. It uses the raw field, not the property, so the header value carries no
        /// "Version: " prefix.
        /// </summary>
        internal void SetAsciiVersionHeader(Stream outs)
        {
            // Only armored streams carry a header. Binary output streams pass through unchanged,
            // so callers can hand any stream here without checking its type first.
            if (outs is ArmoredOutputStream)
            {
                ((ArmoredOutputStream)outs).SetHeader("Version", this.asciiVersionHeader);
            }
        }

        #region Public Properties

        /// <summary>
        /// The type of the content. It could be binary or text. If content type is text the message will be row text and not OpenPGP data message.
        /// </summary>
        public ContentDataType ContentType
        {
            get { return dataType; }
            set { this.dataType = value; }
        }

        /// <summary>
        /// Gets or sets the hashing algorithm of the data.
        /// </summary>
        /// <value>The hash.</value>
        public HashAlgorithm Hash
        {
            get { return this.hash; }
            set { this.hash = value; }
        }

        /// <summary>
        /// Gets or sets the default compression algorithm to encrypt data with.
        /// </summary>
        /// <value>The compression.</value>
        public CompressionAlgorithm Compression
        {
            get { return this.compression; }
            set { this.compression = value; }
        }

        /// <summary>
        /// Gets or sets the cypher algorithm to encrypt data with.
        /// </summary>
        /// <value>The cypher.</value>
        public CypherAlgorithm Cypher
        {
            get
            {
                return cypher;
            }
            set
            {
                cypher = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to use public and private expired keys to sign, verify or decrypt data
        /// </summary>
        /// <value><c>true</c> if  to use expired keys; otherwise, <c>false</c>.</value>
        public bool UseExpiredKeys
        {
            get { return this.useExpiredKeys; }
            set { this.useExpiredKeys = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to use public and private revoked keys to sign, verify or decrypt data
        /// </summary>
        /// <value><c>true</c> if  to use revoked keys; otherwise, <c>false</c>.</value>
        public bool UseRevokedKeys
        {
            get { return this.useRevokedKeys; }
            set { this.useRevokedKeys = value; }
        }

        #endregion Properties

        #region Public Methods

        #region Clear signing methods

        /// <summary>
        /// Clear signing of the file. 
        /// This method generates clear signed OpenPGP message (.asc)  of a file using the provided signing key. 
        /// </summary>
        /// <param name="inputFile">The input file</param>
        /// <param name="privateKeyFile">The private key file.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm.</param>
        /// <param name="outputFile">The output file</param>
        /// <exception cref="CalvoRia.Pgp.Exceptions.SigningException">
        /// Usually a wrong password or inappropriate key
        /// </exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyAccessException">
        /// Typically a problem reading src or dest
        /// </exception>
        public void ClearSignFile(FileInfo inputFile, FileInfo privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm, FileInfo outputFile)
        {
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }
            if(inputFile == null)
            {
                throw new ArgumentNullException("inputFile");
            }
            if(outputFile == null)
            {
                throw new ArgumentNullException("outputFile");
            }
            // The null checks must come before FullName is read. The enum is passed by its name so
            // that every overload shares the string-parsing path and its SHA-256 fallback.
            ClearSignFile(inputFile.FullName, privateKeyFile.FullName, privateKeyPassword, hashingAlgorithm.ToString(), outputFile.FullName);
        }

        /// <summary>
        /// Clear signing of the file. 
        /// This method generates clear signed OpenPGP message (.asc)  of a file using the provided signing key. 
        /// </summary>
        /// <param name="inputFile">The input file</param>
        /// <param name="privateKeyFile">The private key file.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm.</param>
        /// <param name="outputFile">The output file</param>
        /// <exception cref="CalvoRia.Pgp.Exceptions.SigningException">
        /// Usually a wrong password or inappropriate key
        /// </exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyAccessException">
        /// Typically a problem reading src or dest
        /// </exception>
        public void ClearSignFile(string inputFile, string privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm, string outputFile)
        {
            // This forwards the enum name to the string overload. That overload owns opening the
            // files and deleting the output on failure.
            ClearSignFile(inputFile,
                privateKeyFile,
                privateKeyPassword,
                hashingAlgorithm.ToString(),
                outputFile);
        }

        /// <summary>
        /// Clear signing of the file. 
        /// This method generates clear signed OpenPGP message (.asc)  of a file using the provided signing key. 
        /// If the hashing algorithm is not recognized, SHA-256 is used.
        /// </summary>
        /// <param name="inputFileName">The input file</param>
        /// <param name="privateKeyFileName">The private key file.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm.</param>
        /// <param name="outputFileName">The output file</param>
        /// <exception cref="CalvoRia.Pgp.Exceptions.SigningException">
        /// Usually a wrong password or inappropriate key
        /// </exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyAccessException">
        /// Typically a problem reading src or dest
        /// </exception>
        public void ClearSignFile(string inputFileName, string privateKeyFileName, string privateKeyPassword, string hashingAlgorithm, string outputFileName)
        {
            bool outputCreated = false;
            try
            {
                using (Stream inputFile = File.OpenRead(inputFileName))
                {
                    using (Stream privateKeyFile = File.OpenRead(privateKeyFileName))
                    {
                        using (Stream outputFile = File.Create(outputFileName))
                        {
                            outputCreated = true;

                            // The hash name is parsed inside the using blocks. That means the
                            // input, key and output files are already open, and the output file
                            // already exists, before an unknown name falls back to SHA-256.
                            HashAlgorithmTag hash = ParseHashAlgorithm(hashingAlgorithm);
                            // A negative value from ParseHashAlgorithm marks a name it did not
                            // recognise. In that case SHA-256 is used instead of failing, as the
                            // summary above promises.
                            if ((int)hash < 0)
                            {
                                hash = Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha256;
                            }

                            ClearSignedHelper csh = new ClearSignedHelper();

                            // The secret key is read and unlocked with the password before any
                            // signing begins. A wrong password fails here, and the catch below
                            // then removes the empty output file.
                            PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyFile, privateKeyPassword);

                            // The password is passed again because the helper extracts the private
                            // key itself. ReadSigningSecretKey only selects and checks the secret
                            // key.
                            csh.sign(inputFile, secretKey, privateKeyPassword, hash, outputFile);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // This runs after the using blocks have closed every handle, so the partial output
                // file is no longer locked and can be removed. File.Create has already truncated
                // any existing file at that path, so earlier content there is gone whether or not
                // this delete succeeds.
                if (outputCreated)
                {
                    File.Delete(outputFileName);
                }
                // The failure is passed on to the caller after cleanup, so a wrong password or bad
                // key still surfaces as an exception. No half-written .asc file is left behind.
                throw e;
            }
        }



        /// <summary>
        /// Clear signing of the file. 
        /// This method generates clear signed OpenPGP message (.asc)  of a file using the provided signing key. 
        /// </summary>
        /// <param name="inputFileName">The input file</param>
        /// <param name="keyStore">pfPgpKeyStore object from which the signing key will be retrieved.</param>
        /// <param name="privateKeyUserId">The private key user ID.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm.</param>
        /// <param name="outputFileName">The output file</param>
        /// <exception cref="CalvoRia.Pgp.Exceptions.SigningException">
        /// Usually a wrong password or inappropriate key
        /// </exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyAccessException">
        /// Typically a problem reading src or dest
        /// </exception>
        public void ClearSignFile(string inputFileName, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, string outputFileName)
        {
            bool outputCreated = false;
            try
            {
                using (Stream inputFile = File.OpenRead(inputFileName))
                {
                    // The signing key comes from the key store as a private ring stream for this
                    // user ID, so no exported key file is needed. The using block disposes that
                    // stream once signing is done.
                    using (Stream privateKeyFile = createPrivateRingStream(keyStore, privateKeyUserId))
                    {
                        using (Stream outputFile = File.Create(outputFileName))
                        {
                            outputCreated = true;

                            // Enum overloads still go through the name parser. A member name it
                            // does not map gives a negative value and falls back to SHA-256, the
                            // same as with free-text input.
                            HashAlgorithmTag hash = ParseHashAlgorithm(hashingAlgorithm.ToString());
                            if ((int)hash < 0)
                            {
                                hash = Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha256;
                            }

                            ClearSignedHelper csh = new ClearSignedHelper();

                            PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyFile, privateKeyPassword);

                            csh.sign(inputFile, secretKey, privateKeyPassword, hash, outputFile);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // As in the file overload, a failed signing leaves no output file. The delete
                // happens after the key store stream and both files are closed.
                if (outputCreated)
                {
                    File.Delete(outputFileName);
                }
                throw e;
            }
        }

        /// <summary>
        /// Clear signing of the file using a specified KeyStore. 
        /// Use this method if you have a pfPgpKeyStore object and you don't want to export the private key first. 
        /// This method generates clear signed OpenPGP message (.asc)  of a file using the provided signing key. 
        /// </summary>
        /// <param name="inputFileName">The input file</param>
        /// <param name="keyStore">pfPgpKeyStore object from which the signing key will be retrieved.</param>
        /// <param name="privateKeyId">The private key id. Could be requested from the KeyStore.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm.</param>
        /// <param name="outputFileName">The output file</param>
        /// <exception cref="CalvoRia.Pgp.Exceptions.SigningException">
        /// Usually a wrong password or inappropriate key
        /// </exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyAccessException">
        /// Typically a problem reading src or dest
        /// </exception>
        public void ClearSignFile(string inputFileName, KeyStore keyStore, long privateKeyId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, string outputFileName)
        {
            bool outputCreated = false;
            try
            {
                using (Stream inputFile = File.OpenRead(inputFileName))
                {
                    // The key is selected by numeric key id rather than user ID. Apart from the
                    // ring stream's source, the steps match the user-ID overload.
                    using (Stream privateKeyFile = createPrivateRingStream(keyStore, privateKeyId))
                    {
                        using (Stream outputFile = File.Create(outputFileName))
                        {
                            outputCreated = true;

                            HashAlgorithmTag hash = ParseHashAlgorithm(hashingAlgorithm.ToString());
                            if ((int)hash < 0)
                            {
                                hash = Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha256;
                            }

                            ClearSignedHelper csh = new ClearSignedHelper();

                            PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyFile, privateKeyPassword);

                            csh.sign(inputFile, secretKey, privateKeyPassword, hash, outputFile);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (outputCreated)
                {
                    File.Delete(outputFileName);
                }
                throw e;
            }
        }

        /// <summary>
        /// Clear signing of the file. This computes the signature and writes out the message data 
        /// with this signature in an armored format.
        /// This method uses OpenPGP armor format version 3.
        /// </summary>
        /// <param name="inputFile">The input file</param>
        /// <param name="privateKeyFile">The private key file.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm.</param>
        /// <param name="outputFile">The output file</param>
        /// <exception cref="CalvoRia.Pgp.Exceptions.SigningException">
        /// Usually a wrong password or inappropriate key
        /// </exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyAccessException">
        /// Typically a problem reading src or dest
        /// </exception>
        public void ClearSignFileV3(FileInfo inputFile, FileInfo privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm, FileInfo outputFile)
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
            // The null checks must come before FullName is read. The V3 path is reached through
            // the string overload, which applies the SHA-256 fallback.
            ClearSignFileV3(inputFile.FullName, privateKeyFile.FullName, privateKeyPassword, hashingAlgorithm.ToString(), outputFile.FullName);
        }

        /// <summary>
        /// Clear signing of the file. This computes the signature and writes out the message data 
        /// with this signature in an armored format.
        /// This method uses OpenPGP armor format version 3.
        /// </summary>
        /// <param name="inputFile">The input file</param>
        /// <param name="privateKeyFile">The private key file.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm.</param>
        /// <param name="outputFile">The output file</param>
        /// <exception cref="CalvoRia.Pgp.Exceptions.SigningException">
        /// Usually a wrong password or inappropriate key
        /// </exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyAccessException">
        /// Typically a problem reading src or dest
        /// </exception>
        public void ClearSignFileV3(string inputFile, string privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm, string outputFile)
        {
            // This forwards to the string V3 overload so that the fallback and cleanup rules live
            // in one place.
            ClearSignFileV3(inputFile,
                privateKeyFile,
                privateKeyPassword,
                hashingAlgorithm.ToString(),
                outputFile);
        }

        /// <summary>
        /// Clear signing of the file. This computes the signature and writes out the message data 
        /// with this signature in an armored format.
        /// This method uses OpenPGP armor format version 3.
        /// If the hashing algorithm is not recognized, SHA-256 is used.
        /// </summary>
        /// <param name="inputFileName">The input file</param>
        /// <param name="privateKeyFileName">The private key file.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm.</param>
        /// <param name="outputFileName">The output file</param>
        /// <exception cref="CalvoRia.Pgp.Exceptions.SigningException">
        /// Usually a wrong password or inappropriate key
        /// </exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyAccessException">
        /// Typically a problem reading src or dest
        /// </exception>
        public void ClearSignFileV3(string inputFileName, string privateKeyFileName, string privateKeyPassword, string hashingAlgorithm, string outputFileName)
        {
            bool outputCreated = false;
            try
            {
                using (Stream inputFile = File.OpenRead(inputFileName))
                {
                    using (Stream privateKeyFile = File.OpenRead(privateKeyFileName))
                    {
                        using (Stream outputFile = File.Create(outputFileName))
                        {
                            outputCreated = true;

                            HashAlgorithmTag hash = ParseHashAlgorithm(hashingAlgorithm);
                            if ((int)hash < 0)
                            {
                                hash = Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha256;
                            }

                            ClearSignedHelper csh = new ClearSignedHelper();

                            PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyFile, privateKeyPassword);

                            // This differs from the non-V3 path only in calling signV3. Key
                            // selection, the hash fallback and output cleanup are the same.
                            csh.signV3(inputFile, secretKey, privateKeyPassword, hash, outputFile);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The partial V3 output is removed on any exception, for the same reasons as in
                // ClearSignFile.
                if (outputCreated)
                {
                    File.Delete(outputFileName);
                }
                throw e;
            }
        }

        /// <summary>
        /// Clear signing of a Stream and write the result to another stream
        /// </summary>
        /// <param name="dataStream">The data stream.</param>
        /// <param name="privateKeyStream">The private key stream ( just use a file stream of the private ring).</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm used in the signing.</param>
        /// <param name="outputStream">The output stream.</param>
        public void ClearSignStream(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
        {

            // The stream overloads apply the same SHA-256 fallback as the file overloads. They do
            // not create, delete or close any of the caller's streams.
            HashAlgorithmTag hash = ParseHashAlgorithm(hashingAlgorithm.ToString());
            if ((int)hash < 0)
            {
                hash = Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha256;
            }

            ClearSignedHelper csh = new ClearSignedHelper();

            // The key stream is read from its current position, so the caller positions it. This
            // method leaves the stream open for the caller to close.
            PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

            // The signed output goes to the caller's stream. Nothing is deleted on failure, so
            // whatever was already written stays in that stream.
            csh.sign(dataStream, secretKey, privateKeyPassword, hash, outputStream);
        }

        /// <summary>
        /// Clear signing of a Stream and write the result to another stream
        /// </summary>
        /// <param name="dataStream">The data stream.</param>
        /// <param name="keyStore">pfPgpKeyStore object from which the signing key will be retrieved.</param>
        /// <param name="privateKeyUserId">The private key user ID.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm used in the signing.</param>
        /// <param name="outputStream">The output stream.</param>
        public void ClearSignStream(Stream dataStream, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
        {

            HashAlgorithmTag hash = ParseHashAlgorithm(hashingAlgorithm.ToString());
            if ((int)hash < 0)
            {
                hash = Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha256;
            }

            ClearSignedHelper csh = new ClearSignedHelper();

            // The key store is turned into a private ring stream so that the same
            // ReadSigningSecretKey path serves both key files and key stores.
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId);

            PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

            csh.sign(dataStream, secretKey, privateKeyPassword, hash, outputStream);
        }

        /// <summary>
        /// Clear signing of a Stream using a specified KeyStore and write the result to another stream. 
        /// Use this method if you have a pfPgpKeyStore object and you don't want to export the private key first. 
        /// </summary>
        /// <param name="dataStream">The data stream.</param>
        /// <param name="keyStore">pfPgpKeyStore object from which the signing key will be retrieved.</param>
        /// <param name="privateKeyId">The private key id. Could be requested from the KeyStore.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm used in the signing.</param>
        /// <param name="outputStream">The output stream.</param>
        public void ClearSignStream(Stream dataStream, KeyStore keyStore, long privateKeyId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
        {

            HashAlgorithmTag hash = ParseHashAlgorithm(hashingAlgorithm.ToString());
            if ((int)hash < 0)
            {
                hash = Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha256;
            }

            ClearSignedHelper csh = new ClearSignedHelper();

            // The key is selected by key id from the store and then read exactly like a key file
            // stream.
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId);

            PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

            csh.sign(dataStream, secretKey, privateKeyPassword, hash, outputStream);
        }

        /// <summary>
        /// Clear signing of a Stream and write the result to another stream 
        /// This method uses OpenPGP armor format version 3.
        /// </summary>
        /// <param name="dataStream">The data stream.</param>
        /// <param name="privateKeyStream">The private key stream ( just use a file stream of the private ring).</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm used in the signing.</param>
        /// <param name="outputStream">The output stream.</param>
        public void ClearSignStreamV3(Stream dataStream, Stream privateKeyStream, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
        {

            HashAlgorithmTag hash = ParseHashAlgorithm(hashingAlgorithm.ToString());
            if ((int)hash < 0)
            {
                hash = Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha256;
            }

            ClearSignedHelper csh = new ClearSignedHelper();

            PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

            // This is the V3 variant of the stream signing. Hash selection and key reading are the
            // same as in ClearSignStream.
            csh.signV3(dataStream, secretKey, privateKeyPassword, hash, outputStream);
        }

        /// <summary>
        /// Clear signing of a Stream and write the result to another stream
        /// This method uses OpenPGP armor format version 3.
        /// </summary>
        /// <param name="dataStream">The data stream.</param>
        /// <param name="keyStore">pfPgpKeyStore object from which the signing key will be retrieved.</param>
        /// <param name="privateKeyUserId">The private key user ID.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm used in the signing.</param>
        /// <param name="outputStream">The output stream.</param>
        public void ClearSignStreamV3(Stream dataStream, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
        {

            HashAlgorithmTag hash = ParseHashAlgorithm(hashingAlgorithm.ToString());
            if ((int)hash < 0)
            {
                hash = Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha256;
            }

            ClearSignedHelper csh = new ClearSignedHelper();

            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId);

            PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

            // This is the V3 key-store variant selected by user ID. Only the helper call differs
            // from the non-V3 version.
            csh.signV3(dataStream, secretKey, privateKeyPassword, hash, outputStream);
        }

        /// <summary>
        /// Clear signing of a Stream and write the result to another stream 
        /// This method uses OpenPGP armor format version 3.
        /// </summary>
        /// <param name="dataStream">The data stream.</param>
        /// <param name="keyStore">pfPgpKeyStore object from which the signing key will be retrieved.</param>
        /// <param name="privateKeyId">The private key id. Could be requested from the KeyStore.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm used in the signing.</param>
        /// <param name="outputStream">The output stream.</param>
        public void ClearSignStreamV3(Stream dataStream, KeyStore keyStore, long privateKeyId, string privateKeyPassword, HashAlgorithm hashingAlgorithm, Stream outputStream)
        {

            HashAlgorithmTag hash = ParseHashAlgorithm(hashingAlgorithm.ToString());
            if ((int)hash < 0)
            {
                hash = Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha256;
            }

            ClearSignedHelper csh = new ClearSignedHelper();

            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId);

            PgpSecretKey secretKey = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

            // This is the V3 key-store variant selected by key id.
            csh.signV3(dataStream, secretKey, privateKeyPassword, hash, outputStream);
        }

        /// <summary>
        /// Generates clear signed string. This method is provided as a convenience for messages with primitive content.
        /// </summary>
        /// <param name="stringToSign">The string to sign.</param>
        /// <param name="privateKeyStream">The private key stream.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm.</param>
        /// <returns>Clear signed message string</returns>
        /// <exception cref="CalvoRia.Pgp.Exceptions.SigningException">
        /// Usually a wrong password or inappropriate key
        /// </exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyAccessException">
        /// Typically a problem reading src or dest
        /// </exception>
        public string ClearSignString(string stringToSign, Stream privateKeyStream, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {

            string clearSignedMessage = null;

            // Here the key is read before the hash name is parsed, so a bad password or key fails
            // first.
            PgpSecretKey key = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

            // Unlike the file and stream overloads, the string overloads pass the parsed value
            // straight to the helper with no SHA-256 fallback. Any negative value reaches
            // ClearSignedHelper unchanged.
            HashAlgorithmTag hash = ParseHashAlgorithm(hashingAlgorithm.ToString());

            ClearSignedHelper csh = new ClearSignedHelper();

            // The whole clear-signed message is built in memory and returned as a string. The
            // caller's key stream is left open.
            clearSignedMessage = csh.sign(stringToSign, key, privateKeyPassword, hash);

            return clearSignedMessage;
        }

        /// <summary>
        /// Generates clear signed string. This method is provided as a convenience for messages with primitive content.
        /// </summary>
        /// <param name="stringToSign">The string to sign.</param>
        /// <param name="keyStore">pfPgpKeyStore object from which the signing key will be retrieved.</param>
        /// <param name="privateKeyUserId">The private key user ID.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm.</param>
        /// <returns>Clear signed message string</returns>
        /// <exception cref="CalvoRia.Pgp.Exceptions.SigningException">
        /// Usually a wrong password or inappropriate key
        /// </exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyAccessException">
        /// Typically a problem reading src or dest
        /// </exception>
        public string ClearSignString(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {

            string clearSignedMessage = null;

            // This stream is created here, so this method owns it. The finally block below
            // disposes it whether signing succeeds or throws.
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId);
            try
            {
                PgpSecretKey key = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

                HashAlgorithmTag hash = ParseHashAlgorithm(hashingAlgorithm.ToString());

                ClearSignedHelper csh = new ClearSignedHelper();

                clearSignedMessage = csh.sign(stringToSign, key, privateKeyPassword, hash);
            }
            finally
            {
                // The null check guards disposal if createPrivateRingStream returned no stream. In
                // that case ReadSigningSecretKey has already received null.
                if (privateKeyStream != null)
                {
                    privateKeyStream.Dispose();
                }
            }
            return clearSignedMessage;
        }



        /// <summary>
        /// Generates clear signed string. This method is provided as a convenience for messages with primitive content.
        /// </summary>
        /// <param name="stringToSign">The string to sign.</param>
        /// <param name="keyStore">pfPgpKeyStore object from which the signing key will be retrieved.</param>
        /// <param name="privateKeyId">The private key id. Could be requested from the KeyStore.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm.</param>
        /// <returns>Clear signed message string</returns>
        /// <exception cref="CalvoRia.Pgp.Exceptions.SigningException">
        /// Usually a wrong password or inappropriate key
        /// </exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyAccessException">
        /// Typically a problem reading src or dest
        /// </exception>
        public string ClearSignString(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {

            string clearSignedMessage = null;

            // This ring stream is selected by key id and owned by this method, as in the user-ID
            // overload.
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId);
            try
            {
                PgpSecretKey key = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

                HashAlgorithmTag hash = ParseHashAlgorithm(hashingAlgorithm.ToString());

                ClearSignedHelper csh = new ClearSignedHelper();

                clearSignedMessage = csh.sign(stringToSign, key, privateKeyPassword, hash);
            }
            finally
            {
                if (privateKeyStream != null)
                {
                    privateKeyStream.Dispose();
                }
            }
            return clearSignedMessage;
        }



        /// <summary>
        /// Generates clear signed string. This method is provided as a convenience for messages with primitive content. 
        /// </summary>
        /// <param name="stringToSign">The string to sign.</param>
        /// <param name="privateKeyFile">The private key file.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm.</param>
        /// <returns>Clear signed message string</returns>
        /// <exception cref="CalvoRia.Pgp.Exceptions.SigningException">
        /// Usually a wrong password or inappropriate key
        /// </exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyAccessException">
        /// Typically a problem reading src or dest
        /// </exception>
        public string ClearSignString(string stringToSign, FileInfo privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }
            // After the null check, the work passes to the file-name overload, which opens and
            // disposes the key file.
            return this.ClearSignString(stringToSign, privateKeyFile.FullName, privateKeyPassword, hashingAlgorithm);
        }

        /// <summary>
        /// Generates clear signed string. This method is provided as a convenience for messages with primitive content. 
        /// </summary>
        /// <param name="stringToSign">The string to sign.</param>
        /// <param name="privateKeyFileName">Name of the private key file.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm.</param>
        /// <returns>Clear signed message string</returns>
        /// <exception cref="CalvoRia.Pgp.Exceptions.SigningException">
        /// Usually a wrong password or inappropriate key
        /// </exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyAccessException">
        /// Typically a problem reading src or dest
        /// </exception>
        public string ClearSignString(string stringToSign, string privateKeyFileName, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {

            string clearSignedMessage = null;

            // The file is opened before the try block. If opening fails, there is nothing to
            // dispose and the exception goes straight to the caller.
            Stream privateKeyStream = File.OpenRead(privateKeyFileName);

            try
            {
                PgpSecretKey key = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

                HashAlgorithmTag hash = ParseHashAlgorithm(hashingAlgorithm.ToString());

                ClearSignedHelper csh = new ClearSignedHelper();

                clearSignedMessage = csh.sign(stringToSign, key, privateKeyPassword, hash);
            }
            finally
            {
                if (privateKeyStream != null)
                {
                    privateKeyStream.Dispose();
                }
            }
            return clearSignedMessage;
        }

        /// <summary>
        /// Generates clear signed string using OpenPGP armor format version 3. This method is provided as a convenience for messages with primitive content. 
        /// </summary>
        /// <param name="stringToSign">The string to sign.</param>
        /// <param name="privateKeyFile">The private key file.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm.</param>
        /// <returns>Clear signed message string</returns>
        /// <exception cref="CalvoRia.Pgp.Exceptions.SigningException">
        /// Usually a wrong password or inappropriate key
        /// </exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyAccessException">
        /// Typically a problem reading src or dest
        /// </exception>
        public string ClearSignStringV3(string stringToSign, FileInfo privateKeyFile, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {
            if (privateKeyFile == null)
            {
                throw new ArgumentNullException("privateKeyFile");
            }
            string clearSignedMessage = null;

            // FileInfo.OpenRead opens the key file, and this method disposes it in the finally
            // block below.
            Stream privateKeyStream = privateKeyFile.OpenRead();
            try
            {
                PgpSecretKey key = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

                HashAlgorithmTag hash = ParseHashAlgorithm(hashingAlgorithm.ToString());

                ClearSignedHelper csh = new ClearSignedHelper();

                clearSignedMessage = csh.signV3(stringToSign, key, privateKeyPassword, hash);
            }
            finally
            {
                if (privateKeyStream != null)
                {
                    privateKeyStream.Dispose();
                }
            }
            return clearSignedMessage;
        }

        /// <summary>
        /// Generates clear signed string using OpenPGP armor format version 3. This method is provided as a convenience for messages with primitive content. 
        /// </summary>
        /// <param name="stringToSign">The string to sign.</param>
        /// <param name="privateKeyFileName">Name of the private key file.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm.</param>
        /// <returns>Clear signed message string</returns>
        /// <exception cref="CalvoRia.Pgp.Exceptions.SigningException">
        /// Usually a wrong password or inappropriate key
        /// </exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyAccessException">
        /// Typically a problem reading src or dest
        /// </exception>
        public string ClearSignStringV3(string stringToSign, string privateKeyFileName, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {

            // The initial value is never returned as-is. Either signV3 assigns the result or the
            // exception propagates.
            string clearSignedMessage = string.Empty;

            Stream privateKeyStream = File.OpenRead(privateKeyFileName);
            try
            {
                PgpSecretKey key = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

                HashAlgorithmTag hash = ParseHashAlgorithm(hashingAlgorithm.ToString());

                ClearSignedHelper csh = new ClearSignedHelper();

                clearSignedMessage = csh.signV3(stringToSign, key, privateKeyPassword, hash);
            }
            finally
            {
                if (privateKeyStream != null)
                {
                    privateKeyStream.Dispose();
                }
            }
            return clearSignedMessage;
        }

        /// <summary>
        /// Generates clear signed string using OpenPGP armor format version 3. This method is provided as a convenience for messages with primitive content. 
        /// </summary>
        /// <param name="stringToSign">The string to sign.</param>
        /// <param name="privateKeyStream">The private key stream.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm.</param>
        /// <returns>Clear signed message string</returns>
        /// <exception cref="CalvoRia.Pgp.Exceptions.SigningException">
        /// Usually a wrong password or inappropriate key
        /// </exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyAccessException">
        /// Typically a problem reading src or dest
        /// </exception>
        public string ClearSignStringV3(string stringToSign, Stream privateKeyStream, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {


            // This overload neither disposes the key stream nor wraps errors, so the caller keeps
            // ownership of the stream.
            PgpSecretKey key = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

            HashAlgorithmTag hash = ParseHashAlgorithm(hashingAlgorithm.ToString());

            ClearSignedHelper csh = new ClearSignedHelper();

            // The V3 string result is returned directly. As with the other string overloads, the
            // parsed hash is passed with no fallback.
            return csh.signV3(stringToSign, key, privateKeyPassword, hash);
        }

        /// <summary>
        /// Generates clear signed string using OpenPGP armor format version 3. This method is provided as a convenience for messages with primitive content. 
        /// </summary>
        /// <param name="stringToSign">The string to sign.</param>
        /// <param name="keyStore">pfPgpKeyStore object from which the signing key will be retrieved.</param>
        /// <param name="privateKeyUserId">The private key user ID.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm.</param>
        /// <returns>Clear signed message string</returns>
        /// <exception cref="CalvoRia.Pgp.Exceptions.SigningException">
        /// Usually a wrong password or inappropriate key
        /// </exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyAccessException">
        /// Typically a problem reading src or dest
        /// </exception>
        public string ClearSignStringV3(string stringToSign, KeyStore keyStore, string privateKeyUserId, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {

            string clearSignedMessage = null;

            // The ring stream is owned here and disposed in finally. This matches the non-V3
            // key-store string overload.
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyUserId);
            try
            {
                PgpSecretKey key = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

                HashAlgorithmTag hash = ParseHashAlgorithm(hashingAlgorithm.ToString());

                ClearSignedHelper csh = new ClearSignedHelper();

                clearSignedMessage = csh.signV3(stringToSign, key, privateKeyPassword, hash);
            }
            finally
            {
                if (privateKeyStream != null)
                {
                    privateKeyStream.Dispose();
                }
            }
            return clearSignedMessage;
        }

        /// <summary>
        /// Generates clear signed string using OpenPGP armor format version 3. This method is provided as a convenience for messages with primitive content. 
        /// </summary>
        /// <param name="stringToSign">The string to sign.</param>
        /// <param name="keyStore">pfPgpKeyStore object from which the signing key will be retrieved.</param>
        /// <param name="privateKeyId">The private key id. Could be requested from the KeyStore.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="hashingAlgorithm">The hashing algorithm.</param>
        /// <returns>Clear signed message string</returns>
        /// <exception cref="CalvoRia.Pgp.Exceptions.SigningException">
        /// Usually a wrong password or inappropriate key
        /// </exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyAccessException">
        /// Typically a problem reading src or dest
        /// </exception>
        public string ClearSignStringV3(string stringToSign, KeyStore keyStore, long privateKeyId, string privateKeyPassword, HashAlgorithm hashingAlgorithm)
        {

            string clearSignedMessage = null;

            // The key-id V3 variant follows the same ownership rule: the stream is created here
            // and always disposed here.
            Stream privateKeyStream = createPrivateRingStream(keyStore, privateKeyId);
            try
            {
                PgpSecretKey key = ReadSigningSecretKey(privateKeyStream, privateKeyPassword);

                HashAlgorithmTag hash = ParseHashAlgorithm(hashingAlgorithm.ToString());

                ClearSignedHelper csh = new ClearSignedHelper();

                clearSignedMessage = csh.signV3(stringToSign, key, privateKeyPassword, hash);
            }
            finally
            {

                if (privateKeyStream != null)
                {
                    privateKeyStream.Dispose();
                }
            }
            return clearSignedMessage;

        }

        #endregion Clear signing methods

        #region Stream Decryption methods

        /// <summary>
        /// Decrypts the stream and checks the sender signature if present.
        /// </summary>
        /// <param name="encryptedStream">The encrypted stream.</param>
        /// <param name="privateKeyStream">The private key stream/file of a private ring.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="senderPublicKeyStream">The sender public key stream. Use supplemented public ring file to find the sender public key automatically</param>
        /// <param name="outputStream">The output stream.</param>
        /// <returns>true if restored and checked OK, false if signature verification fails</returns>
        /// <exception cref="CalvoRia.Pgp.Exceptions.DecryptionException">
        /// Usually a wrong password or inappropriate key. Or there are multiple matching keys in the ring file.
        /// </exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyAccessException">
        /// Typically a problem reading src or dest
        /// </exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">
        /// if the supplied input is not valid for decryption
        /// </exception>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "All exceptions are wrapped as BouncyCastle exceptions")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Undoing code would harm readability. Deferring to next major version.")]
        public bool DecryptAndVerifyStream(
            Stream encryptedStream,
            Stream privateKeyStream,
            string privateKeyPassword,
            Stream senderPublicKeyStream,
            Stream outputStream)
        {

            // GetDecoderStream detects whether the input is ASCII armored and wraps it
            // accordingly. Binary input comes back as a non-armored stream and skips the
            // clear-text check.
            Stream inputStream = PgpUtilities.GetDecoderStream(encryptedStream);

            if (inputStream is ArmoredInputStream)
            {
                ArmoredInputStream armoredInputStream = (ArmoredInputStream)inputStream;
                // A clear-signed message is plain text followed by an armored signature, not a
                // packet sequence. It has to be recognised before the object factory tries to
                // parse packets from it.
                if (armoredInputStream.IsClearText()) // it is a clear signed message, not an encrypted one
                {
                    ClearSignedHelper csh = new ClearSignedHelper();
                    // Clear-signed input is only verified and written to the output. Neither the
                    // private key nor the password is used on this path.
                    return csh.verify(armoredInputStream, null, senderPublicKeyStream, outputStream);
                }
            }

            try
            {
                PgpObjectFactory pgpF = new PgpObjectFactory(inputStream);

                Object message = null;
                try
                {
                    // A failure to read the first packet is reported as NonPGPDataException. This
                    // lets callers tell non-OpenPGP input apart from key and password errors.
                    message = pgpF.NextPgpObject();
                }
                catch (IOException e)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
                }

                // A marker packet carries no content, so one is skipped. Only a single leading
                // marker is skipped; a second one would reach the unknown-format branch.
                if (message is PgpMarker)
                {
                    message = pgpF.NextPgpObject();
                }
                // This stays false unless a branch below proves a signature. The out parameters of
                // the parse helpers overwrite it for encrypted and compressed messages.
                bool signatureChecked = false;

                if (message is PgpEncryptedDataList)
                {
                    PgpEncryptedDataList encryptedList = (PgpEncryptedDataList)message;

                    // In stream mode the private key and the sender's public key both come from
                    // the supplied streams, so no key store is passed.
                    ParseEncryptedData(
                        encryptedList,
                        true,
                        out signatureChecked,
                        null, // no key store, the keys come from the streams
                        privateKeyStream,
                        privateKeyPassword,
                        senderPublicKeyStream,
                        outputStream);
                }
                else if (message is PgpCompressedData)
                {
                    PgpCompressedData cData = (PgpCompressedData)message;

                    // Compressed data without encryption needs no private key. Only the sender's
                    // public key is used to check any signature inside.
                    ParseCompressedData(cData,
                        true,
                        out signatureChecked,
                        null, // no key store, the keys come from the streams
                        senderPublicKeyStream,
                        outputStream);
                }
                else if (message is PgpOnePassSignatureList)
                {

                    PgpOnePassSignatureList onePassSignatureList = (PgpOnePassSignatureList)message;

                    // The flag is set before parsing because ParseSignedData reports a bad
                    // signature by throwing. A SignatureException then turns the result into
                    // false.
                    signatureChecked = true; // reset if fails parsing signature

                    try
                    {
                        ParseSignedData(
                            onePassSignatureList,
                            pgpF,
                            null, // no key store, the keys come from the streams
                            senderPublicKeyStream,
                            outputStream);
                    }
                    catch (Org.BouncyCastle.Security.SignatureException)
                    {
                        // A failed signature check returns false instead of throwing. Data already
                        // written to the output stream stays there.
                        return false;
                    }
                }
                else if (message is PgpSignatureList)
                {
                    PgpSignatureList signatureList = (PgpSignatureList)message;

                    // A plain signature list is the older signed form, so it goes to the Version3
                    // parser. A failure is reported the same way, through SignatureException.
                    signatureChecked = true; // reset if fails parsing signature

                    try
                    {
                        ParseSignedDataVersion3(
                            signatureList,
                            pgpF,
                            null, // no key store, the keys come from the streams
                            senderPublicKeyStream,
                            outputStream);
                    }
                    catch (Org.BouncyCastle.Security.SignatureException)
                    {
                        return false;
                    }
                }
                else if (message is PgpLiteralData)
                {
                    PgpLiteralData encryptedLiteralData = (PgpLiteralData)message;
                    // Unsigned literal data is written out, but signatureChecked stays false. A
                    // successful restore of such a message therefore returns false.
                    ParseLiteralData(encryptedLiteralData, outputStream);
                }
                else
                {
                    // If the packet type is not handled, or the factory returned null at the end
                    // of input, this throws. A null message appends an empty string to the text.
                    throw new NonPGPDataException("Unknown message format: " + message);
                }

                // The return value means that a signature was verified. It does not mean only that
                // the data was restored.
                if (signatureChecked)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Org.BouncyCastle.Security.SignatureException)
            {
                // A SignatureException raised anywhere in parsing, including inside the encrypted
                // and compressed paths, counts as a failed verification rather than an error.
                return false;
            }
            catch (PgpException e)
            {
                // Other Bouncy Castle PGP errors are converted to this library's exception types,
                // such as decryption or key access failures.
                throw BaseLib.newPGPException(e);
            }
        }

        /// <summary>
        /// Tries to automatically find the matching key for decryption, and if the message is signed retrieves signer public key too (if available in the keyring) to check signature 
        /// </summary>
        /// <param name="encryptedStream">The encrypted stream.</param>
        /// <param name="keyStore">KeyStore object - contains the keys.</param>
        /// <param name="privateKeyPassword">The private key password.</param>
        /// <param name="outputStream">The output.</param>
        /// <returns>
        /// true if restore and checked ok; false if signature verification failed
        /// </returns>
        /// <exception cref="CalvoRia.Pgp.Exceptions.DecryptionException">
        /// Usually a wrong password or inappropriate key. Or there are multiple matching keys in the ring file.
        /// </exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.KeyAccessException">
        /// Typically a problem reading src or dest
        /// </exception>
        /// <exception cref="CalvoRia.Pgp.Exceptions.NonPGPDataException">
        /// if the supplied input is not valid for decryption
        /// </exception>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "All exceptions are wrapped as BouncyCastle exceptions")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Undoing code would harm readability. Deferring to next major version.")]
		public bool DecryptAndVerifyStream(
            Stream encryptedStream,
            KeyStore keyStore,
            string privateKeyPassword,
            Stream outputStream)
        {
            // This is the same format detection as the stream overload. Here all keys are looked
            // up in the key store.
            Stream inputStream = PgpUtilities.GetDecoderStream(encryptedStream);

            if (inputStream is ArmoredInputStream)
            {
                ArmoredInputStream armoredInputStream = (ArmoredInputStream)inputStream;
                if (armoredInputStream.IsClearText()) // it is a clear signed message, not an encrypted one
                {
                    ClearSignedHelper csh = new ClearSignedHelper();
                    // For clear-signed input, the signer's public key is looked up in the key
                    // store, so no public key stream is passed.
                    return csh.verify(armoredInputStream, keyStore, null, outputStream);
                }
            }

            try
            {
                PgpObjectFactory pgpF = new PgpObjectFactory(inputStream);

                Object message = null;
                try
                {
                    message = pgpF.NextPgpObject();
                }
                catch (IOException e)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", e);
                }

                if (message is PgpMarker)
                {
                    message = pgpF.NextPgpObject();
                }
                bool signatureChecked = false;

                if (message is PgpEncryptedDataList)
                {
                    PgpEncryptedDataList encryptedList = (PgpEncryptedDataList)message;

                    // In key-store mode both key stream arguments are null. The decryption key and
                    // the signer key are found in the store by the ids carried in the message.
                    ParseEncryptedData(
                        encryptedList,
                        true,
                        out signatureChecked,
                        keyStore,
                        null, // privateKeyStream should be null when parsing from a KeyStore object
                        privateKeyPassword,
                        null,
                        outputStream);
                }
                else if (message is PgpCompressedData)
                {
                    PgpCompressedData cData = (PgpCompressedData)message;

                    // The key store supplies the signer's public key for compressed messages, so
                    // the sender stream argument stays null.
                    ParseCompressedData(cData,
                        true,
                        out signatureChecked,
                        keyStore,
                        null, // senderPublicKeyStream should be null when processing with a KeyStore
                        outputStream);
                }
                else if (message is PgpOnePassSignatureList)
                {

                    PgpOnePassSignatureList onePassSignatureList = (PgpOnePassSignatureList)message;

                    // As in the stream overload, the flag is set first and reset to false by a
                    // SignatureException from ParseSignedData.
                    signatureChecked = true; // reset if fails parsing signature

                    try
                    {
                        ParseSignedData(
                            onePassSignatureList,
                            pgpF,
                            keyStore,
                            null,
                            outputStream);
                    }
                    catch (Org.BouncyCastle.Security.SignatureException)
                    {
                        return false;
                    }
                }
                else if (message is PgpSignatureList)
                {
                    PgpSignatureList signatureList = (PgpSignatureList)message;

                    signatureChecked = true; // reset if fails parsing signature

                    try
                    {
                        ParseSignedDataVersion3(
                            signatureList,
                            pgpF,
                            keyStore,
                            null,
                            outputStream);
                    }
                    catch (Org.BouncyCastle.Security.SignatureException)
                    {
                        return false;
                    }
                }
                else if (message is PgpLiteralData)
                {
                    PgpLiteralData encryptedLiteralData = (PgpLiteralData)message;
                    // Unsigned literal data is restored but leaves the result false, because no
                    // signature was checked.
                    ParseLiteralData(encryptedLiteralData, outputStream);
                }
                else
                {
                    throw new NonPGPDataException("Unknown message format: " + message);
                }

                // The result again reports whether a signature was verified, not whether the data
                // was restored.
                if (signatureChecked)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Org.BouncyCastle.Security.SignatureException)
            {
                // A signature failure from any nested parser maps to false. Only non-signature PGP
                // errors are thrown, wrapped, to the caller.
                return false;
            }
            catch (PgpException e)
            {
                throw BaseLib.newPGPException(e);
            }
        }

        #endregion Stream Decryption methods

     
		#endregion Public Methods

	}
}

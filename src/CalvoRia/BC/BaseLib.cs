/*
 * Loads OpenPGP public and secret key ring bundles from armored, binary, X.509 or PKCS#12 input,
 * and supplies shared stream, text-encoding, collection and private-key helpers. Each bundle
 * loader buffers non-seekable input in memory and passes it through CleanGnuPGBackupKeys and the
 * BouncyCastle decoder. It then parses rings with its Sub method. When armored input yields no
 * rings, the loader rewinds the buffer and falls back to an X.509 certificate or PKCS#12 store,
 * which is wrapped as a one-key RSA ring. GetPrivateKey and ExtractPrivateKey then unlock a secret
 * key with a password, turning a checksum mismatch into WrongPasswordException.
 */
using System;
using System.Text;
using System.IO;
using System.Collections;
using EncodingGlobal = System.Text.Encoding;

using CalvoRia.Pgp;
using CalvoRia.Pgp.Exceptions;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

using Org.BouncyCastle.X509;

using Org.BouncyCastle.Asn1.Pkcs;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;

using Org.BouncyCastle.Pkcs;

using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.Security;

using Org.BouncyCastle.Utilities.IO;


using System.Collections.Generic;

namespace CalvoRia.BC 
{
    [Serializable]
    class BaseLib
    {

		internal const string NOT_A_VALID_OPENPGP_MESSAGE = "The supplied data is not a valid OpenPGP message";
        internal const string UNKNOWN_MESSAGE_FORMAT = "Unknown message format: ";

        /// <summary>
        /// 0x100000 is 1,048,576 bytes (1 MiB); PipeAll allocates one buffer of this size on every
        /// call.
        /// </summary>
        internal const int DEFAULT_BUFFER_SIZE = 0x100000 ; //  bytes

        /// <summary>
        /// Despite its name this is the case-insensitive invariant-culture comparison, so "abc" and
        /// "ABC" compare equal.
        /// </summary>
        internal const StringComparison INVARIANT_CULTURE = StringComparison.InvariantCultureIgnoreCase;

        /// <summary>
        /// Wraps the first Length bytes of the underlying buffer of s in a new stream positioned at
        /// 0. The array is shared rather than copied, so writes through either stream show in the
        /// other, and the new stream cannot grow.
        /// </summary>
        internal static System.IO.MemoryStream MakeMemoryStream(System.IO.MemoryStream s)
		{
			return new System.IO.MemoryStream(s.GetBuffer(), 0, (int)s.Length);
		}

        internal static string GetNewLine() 
        {
            return Environment.NewLine;
        }

        /// <summary>
        /// Ensures that the given exception is of PGPException type
        /// </summary>
        internal static PGPException newPGPException(PgpException e)
        {
            // A PGPException is returned as is, so its type and data survive. Any other
            // PgpException is rewrapped, keeping only its message and inner exception.
            if (e is PGPException)
                return (PGPException)e;
            else
                return new PGPException(e.Message, e.InnerException);
            
        }

        /// <summary>
        /// Turns the first private-key entry of a PKCS#12 stream into an in-memory PGP secret key
        /// ring. The same password opens the store and then protects the generated PGP secret key;
        /// a null password is treated as empty. Only RSA CRT keys are accepted. A missing key entry
        /// or any other key type throws WrongPrivateKeyException.
        /// </summary>
        internal static PgpSecretKeyRingBundle CreatePgpSecretKeyRingBundleFromX509(Stream p12Stream, string password)
        {
            if (password == null)
                password = string.Empty;

            // Overwritten by the certificate's NotBefore once a key entry is found, so the PGP
            // key's creation time matches the start of the certificate's validity.
            DateTime time = DateTime.Now;
            Pkcs12Store store = new Pkcs12Store(p12Stream, password.ToCharArray());

            IEnumerator aliases = store.Aliases.GetEnumerator();
            AsymmetricKeyEntry entry = null;
            string alias = string.Empty, stringAlias = string.Empty;
            // Stops at the first alias that holds a private key, so later key entries are ignored;
            // the user ID is the subject of that entry's certificate.
            while (aliases.MoveNext())
            {
                alias = (string)aliases.Current;
                if (store.IsKeyEntry(alias))
                {
                    entry = store.GetKey(alias);
                    X509CertificateEntry certEntry = store.GetCertificate(alias);
                    stringAlias = CreateAliasFromX509Name(certEntry.Certificate.SubjectDN);
                    time = certEntry.Certificate.NotBefore;
                    break;
                }
            }
            if (entry == null)
                throw new WrongPrivateKeyException("No private key found in this stream.");

            if (!(entry.Key is RsaPrivateCrtKeyParameters))
                throw new WrongPrivateKeyException("The supplied key is not an Rsa key. Key type is : " + entry.Key);

            RsaPrivateCrtKeyParameters rsaPrivateKey = entry.Key as RsaPrivateCrtKeyParameters;
            // The public half is built from the modulus and public exponent alone; the private
            // half copies every CRT component into fresh parameters.
            AsymmetricCipherKeyPair keypair = new AsymmetricCipherKeyPair(
                 new RsaKeyParameters(false,
                 rsaPrivateKey.Modulus,
                 rsaPrivateKey.PublicExponent),
                 new RsaPrivateCrtKeyParameters(
                 rsaPrivateKey.Modulus,
                 rsaPrivateKey.PublicExponent,
                 rsaPrivateKey.Exponent,
                 rsaPrivateKey.P,
                 rsaPrivateKey.Q,
                 rsaPrivateKey.DP,
                 rsaPrivateKey.DQ,
                 rsaPrivateKey.QInv));
            PgpKeyPair keyPair = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, keypair, time);

            PgpSignatureSubpacketGenerator subpacketGenerator = new PgpSignatureSubpacketGenerator();
            // The single user ID is flagged as primary in a non-critical subpacket.
            subpacketGenerator.SetPrimaryUserId(false, true);
            PgpSignatureSubpacketVector vector = subpacketGenerator.Generate();
            // Arguments, in order: the self-certification signature type, the RSA pair, the
            // subject-derived user ID, CAST5 to encrypt the secret key under the password, true
            // for SHA-1 integrity on the secret data, the hashed subpackets above, and no unhashed
            // subpackets.
            PgpKeyRingGenerator pgpPrivGen = new PgpKeyRingGenerator(PgpSignature.DefaultCertification, keyPair, stringAlias, SymmetricKeyAlgorithmTag.Cast5, password.ToCharArray(), true, vector, null, new SecureRandom());

            // The ring is serialized and reparsed as PgpSecretKeyRingBundleX509, the type
            // GetPrivateKey checks for to take the ring's key without a key ID.
            return new PgpSecretKeyRingBundleX509(pgpPrivGen.GenerateSecretKeyRing().GetEncoded());
        }

        /// <summary>
        /// Gets a string alias from a given X509Name object
        /// All it does is converts the list of OID in the X509Name object to a string containing OID=Value pairs.
        /// </summary>
        internal static string CreateAliasFromX509Name(X509Name name)
        {
            StringBuilder buffer = new StringBuilder();
            IList oids = name.GetOidList();
            IList values = name.GetValueList();
            // OIDs are walked from last to first, so a name parsed as C, O, CN becomes "CN=Test,
            // O=Org, C=XX". The ", " separator is still added when an entry is skipped for not
            // being a DerObjectIdentifier, which leaves an empty slot between commas.
            for (int i = oids.Count - 1; i >= 0; --i)
            {
                if (oids[i] is DerObjectIdentifier)
                {
                    DerObjectIdentifier oid = (DerObjectIdentifier)oids[i];
                    // DefaultSymbols maps the OID to its short label, such as CN.
                    buffer.Append(X509Name.DefaultSymbols[oid]).Append("=").Append(values[i]);
                }
                if (i != 0)
                    buffer.Append(", ");

            }
            return buffer.ToString();
        }

        /// <summary>
        /// Reads one X.509 certificate and wraps its RSA public key in a single-key public ring,
        /// using the certificate's NotBefore as the creation time. Both a missing certificate and a
        /// non-RSA key raise CertificateException, which CreatePgpPublicKeyRingBundle turns into an
        /// empty bundle.
        /// </summary>
        internal static PgpPublicKeyRingBundle CreatePgpPublicKeyRingBundleFromX509Stream(Stream inStream)
        {
            X509CertificateParser certParser = new X509CertificateParser();
            X509Certificate certificate = certParser.ReadCertificate(inStream);
            if (certificate == null)
                throw new CertificateException();

            AsymmetricKeyParameter pubKeyParameter = certificate.GetPublicKey();
            if (pubKeyParameter is RsaKeyParameters)
            {
                PgpPublicKey pubkey = new PgpPublicKey(PublicKeyAlgorithmTag.RsaGeneral, pubKeyParameter, certificate.NotBefore);

                PgpPublicKeyRing keyRing = new PgpPublicKeyRing(pubkey.GetEncoded());
                PgpPublicKeyRingBundle keyRingBundle = new PgpPublicKeyRingBundleX509(keyRing.GetEncoded());
                return keyRingBundle;
            }
            throw new CertificateException("No X.509 RSA key found");

        }

		/// <summary>
		/// Loads public key rings from armored or binary PGP data, with an X.509 certificate as the
		/// fallback. It returns an empty bundle instead of throwing when nothing is recognized. The
		/// non-armored path returns whatever its parse yields, possibly empty, without trying
		/// X.509.
		/// </summary>
		internal static PgpPublicKeyRingBundle CreatePgpPublicKeyRingBundle(Stream inStream)
		{ 
            Stream memStream;
            
            // Seekable input is used in place; other input is buffered in memory so it can be
            // rewound for the X.509 fallback.
            if (inStream.CanSeek) 
            {
                memStream = inStream;
            }
            else 
            {
                memStream = new MemoryStream();
                PipeAll(inStream, memStream);
            }
		    //this aligns correctly for both gzip and plain streams.
		    memStream.Position = 0L;
		    inStream = memStream;

		    // Required by GnuPGBackupKeys & different OULs
		    inStream = CleanGnuPGBackupKeys(inStream);

		    // Required by the majority of PGP content
		    inStream = PgpUtilities.GetDecoderStream(inStream);

		    //
		    // from file type  X509  or PGP
		    //
		    if (inStream is ArmoredInputStream) {
                ArmoredInputStream armored = (ArmoredInputStream)(inStream);

                // Each pass parses rings until the factory stops, and the first pass that yields
                // any ring wins. The out flag is set when an unknown packet ended the parse, and
                // it ends the loop even if the stream has more data.
                while (!armored.IsEndOfStream())
                {
                    PgpPublicKeyRingBundle keyRingsBundle;
                    bool result;
                    keyRingsBundle = CreatePgpPublicKeyRingBundleSub(armored, out result);
                    // Test for success
                    if (keyRingsBundle.Count > 0)
                        // Got what we are looking for from a PGP file
                        return keyRingsBundle;

                    // If the last read got the footer, bail out
                    if (result)
                        break;
                }

            }
            else
            {
                bool result;
                // This is not an armored stream
                PgpPublicKeyRingBundle keyRingsBundle;
                keyRingsBundle = CreatePgpPublicKeyRingBundleSub(inStream, out result);
                return keyRingsBundle;

            }
            // If we get this far its not a PGP armored file
            // Test If the file is X509


            memStream.Position = 0L;
            // memStream was rewound just above because CleanGnuPGBackupKeys read it to the end,
            // and the certificate parser needs the data from its start.
            inStream = memStream;

            PgpPublicKeyRingBundle x509KeyRingsBundle;
            try
            {
                x509KeyRingsBundle = CreatePgpPublicKeyRingBundleFromX509Stream(inStream);
            }
            catch (CertificateException) //Key is not an X509 certificate
            {
                // Not X509 either, return an empty bundle
                return new PgpPublicKeyRingBundle(CreateArrayList());
            }
            return x509KeyRingsBundle;
		}  // End function

        /// <summary>
        /// Collects every public ring the factory yields, keyed by the primary key ID, so a
        /// repeated ID keeps its first ring. An UnknownKeyPacketsException ends the read with the
        /// rings gathered so far and sets mustStop.
        /// </summary>
        private static PgpPublicKeyRingBundle CreatePgpPublicKeyRingBundleSub(Stream inStream, out bool mustStop)
        {
            mustStop = false;
            PgpObjectFactory2 factory = new PgpObjectFactory2(inStream);
            factory.LoadingKey = true;
            IDictionary tables = BaseLib.CreateHashtable();

            try
            {
                for (object o = null; (o = factory.NextPgpObject()) != null; )
                {
                    PgpPublicKeyRing ring = o as PgpPublicKeyRing;

                    if (ring != null && !tables.Contains(ring.GetPublicKey().KeyId))
                    {
                        tables.Add(ring.GetPublicKey().KeyId, ring);
                    }
                }
            }
            catch (UnknownKeyPacketsException)
            {
                // Ok, this is all we can get
                mustStop = true;
            }

            // Need to return a collection to method used elsewhere.
            PgpPublicKeyRingBundle bundle = new PgpPublicKeyRingBundle(tables.Values);
            return bundle;

        }

        /// <summary>
        /// Secret-key counterpart of CreatePgpPublicKeyRingBundle, with the same buffering,
        /// cleaning and armored loop. Its fallback reads a PKCS#12 store with the password. An
        /// IOException or InvalidCastException from the fallback yields an empty bundle, while
        /// WrongPrivateKeyException still propagates.
        /// </summary>
        internal static PgpSecretKeyRingBundle CreatePgpSecretKeyRingBundle(Stream inputStream, string password)
        {
            Stream memStream;
            if (inputStream.CanSeek)
            {
                memStream = inputStream;
            }
            else
            {
                memStream = new MemoryStream();
                PipeAll(inputStream, memStream);
            }
            //this aligns correctly for both gzip and plain streams.
            memStream.Position = 0L;
            inputStream = memStream;

            // Required by GnuPGBackupKeys & different OULs
            inputStream = CleanGnuPGBackupKeys(inputStream);

            // Required by the majority of PGP content
            inputStream = PgpUtilities.GetDecoderStream(inputStream);

            //
            // from file type  X509  or PGP
            //
            if (inputStream is ArmoredInputStream)
            {
                ArmoredInputStream armored = (ArmoredInputStream)(inputStream);

                while (!armored.IsEndOfStream())
                {
                    PgpSecretKeyRingBundle keyRingsBundle;
                    bool result;
                    keyRingsBundle = CreatePgpSecretKeyRingBundleSub(armored, out result);
                    // Test for success
                    if (keyRingsBundle.Count > 0)
                        // Got what we are looking for from a PGP file
                        return keyRingsBundle;

                    // If the last read got the footer, bail out
                    if (result)
                        break;
                }

            }
            else
            {
                bool result;
                // Binary input returns its parse result directly, even when empty, and never
                // reaches the PKCS#12 fallback.
                return CreatePgpSecretKeyRingBundleSub(inputStream, out result);

            }

            // If we get this far its not a PGP armored file
            // Test If the file is X509
            memStream.Position = 0L;
            inputStream = memStream;

            PgpSecretKeyRingBundle x509KeyRingsBundle;
            try
            {
                x509KeyRingsBundle = CreatePgpSecretKeyRingBundleFromX509(inputStream, password);
            }
            catch (System.IO.IOException)
            {
                return new PgpSecretKeyRingBundle(CreateArrayList());
            }
            catch (System.InvalidCastException)
            {
                return new PgpSecretKeyRingBundle(CreateArrayList());
            }
            return x509KeyRingsBundle;
        }

        /// <summary>
        /// Gathers every secret ring in stream order without removing duplicates, unlike the public
        /// variant. UnknownKeyPacketsException stops the read and sets mustStop.
        /// </summary>
        private static PgpSecretKeyRingBundle CreatePgpSecretKeyRingBundleSub(Stream inputStream, out bool mustStop)
        {
            mustStop = false;
            PgpObjectFactory2 factory = new PgpObjectFactory2(inputStream);
            factory.LoadingKey = true;
            IList list = BaseLib.CreateArrayList();

            try
            {
                for (object o = null; (o = factory.NextPgpObject()) != null; )
                {
                    PgpSecretKeyRing ring = o as PgpSecretKeyRing;

                    if (ring != null)
                    {
                        list.Add(ring);
                    }
                }
            }
            catch (UnknownKeyPacketsException)
            {
                // Ok, this is all we can get
                mustStop = true;
            }

            PgpSecretKeyRingBundle bundle = new PgpSecretKeyRingBundle (list);
            return bundle;

        }

		  /// <summary>
		  /// Normalizes ASCII-armored key text. It strips a leading banner from "***" up to the
		  /// first "---", repairs doubled line breaks, ensures a blank line after Comment and
		  /// Version header lines, and drops the final line break. The input is read to its end,
		  /// and every return value is an in-memory copy; non-armored data comes back unchanged.
		  /// </summary>
		  internal static Stream CleanGnuPGBackupKeys(Stream inputStream) 
          {
			    Stream memStream = createMemoryStream(inputStream);
                if (!(PgpUtilities.GetDecoderStream(memStream) is ArmoredInputStream))
                    return memStream;

			    // The decoder check above read from the copy, so it is rewound before the manual
			    // byte scan.
			    memStream.Position = 0L;

			    MemoryStream secret = new MemoryStream();

			    long startPosition = memStream.Position;
			    int c, c1, c2;
			    // Skip any initial spaces
			    c = memStream.ReadByte();
			    // Leading spaces are consumed here and are not written back in either branch
			    // below.
			    while(c == (int)' ') 
				    c = memStream.ReadByte();
			    // Check for *** first char
			    c1 = memStream.ReadByte();
			    c2 = memStream.ReadByte();
                Stream ret = null;
			    // c, c1 and c2 form a three-byte sliding window; a "***" start marks a backup
			    // banner that is discarded up to the armor's "---".
			    if(c==(int)'*' && c1==(int)'*' && c2 == (int)'*') {
				    // GnuPG backup
				    // Seek to the end
				    while(!(c==(int)'-' && c1==(int)'-' && c2 == (int)'-')) {
					    c = c1;
					    c1 = c2;
					    c2 = memStream.ReadByte();
					    // Reaching the end without finding "---" returns the untouched copy from
					    // its start instead of a partial result.
					    if(c2 == -1) {
						    memStream.Position = startPosition;
						    return memStream;	// Just return the original, something's not right...
					    }
				    }
				    // Got the --- bit
				    secret.WriteByte((byte)'-');
				    secret.WriteByte((byte)'-');
				    secret.WriteByte((byte)'-');
				    // Copy the rest
				    while((c = memStream.ReadByte()) != -1) 
					    secret.WriteByte((byte)c);
			    } else {
				    // No banner: the three bytes already read are written back before the rest is
				    // copied.
				    secret.WriteByte((byte)c);
				    secret.WriteByte((byte)c1);
				    secret.WriteByte((byte)c2);
				    Streams.PipeAll(memStream, secret);
			    }

			    // After writing, Position equals the length, so the whole buffer is decoded.
			    string armoredText = BaseLib.AsciiGetString(secret.ToArray(), (int)secret.Position);

			    // Some \n's may have been converted to \r\r\n
			    armoredText = armoredText.Replace("\r\r\n", BaseLib.GetNewLine());
			    // Collapse doubled line breaks when armor headers are present
			    if(armoredText.IndexOf("Comment") != -1 || armoredText.IndexOf("Version") != -1)
				    armoredText = armoredText.Replace("\r\n\r\n", BaseLib.GetNewLine());

			    // Make sure a single empty line follows the Comment / Version header line
			    int searchStart = 0;
			    string endline = BaseLib.GetNewLine();
			    // Each pass finds the next Comment header, or failing that the next Version
			    // header, at or after searchStart. If the line after it is not empty, one newline
			    // is inserted there, for example "Version: X\r\nABCD" becomes "Version:
			    // X\r\n\r\nABCD". The searchStart++ then moves past the match, so the loop ends
			    // once no later header word remains.
			    while(armoredText.IndexOf("Comment", searchStart) != -1 || armoredText.IndexOf("Version", searchStart) != -1) 
                {
				    if(armoredText.IndexOf("Comment", searchStart) != -1) {
					    searchStart = armoredText.IndexOf("Comment", searchStart);	  //move it up to start comment cos we want the next /r/n 
					    // The search starts one character past the header word, so the break found
					    // is the one that ends the header line.
					    int headerLineEnd = armoredText.IndexOf(endline, armoredText.IndexOf("Comment", searchStart)+1);
					    if(headerLineEnd != -1 && !armoredText.Substring(headerLineEnd+endline.Length, endline.Length).Equals(endline)) //missing, insert it
						    armoredText = armoredText.Substring(0, headerLineEnd+endline.Length) + endline + armoredText.Substring(headerLineEnd+endline.Length);
				    } else {
					    int headerLineEnd = armoredText.IndexOf(endline, armoredText.IndexOf("Version", searchStart)+1);
					    searchStart= armoredText.IndexOf("Version", searchStart);	  //move it up to start version cos we want the next /r/n 
					    if(!armoredText.Substring(headerLineEnd+endline.Length, endline.Length).Equals(endline)) //missing, insert it
						    armoredText = armoredText.Substring(0, headerLineEnd+endline.Length) + endline + armoredText.Substring(headerLineEnd+endline.Length);
				    }
				    searchStart++;
			    }
			    // Rebuild the text line by line, dropping the trailing line break
			    string lEndline = BaseLib.GetNewLine();
			    // ReadLine treats \r\n, \r and \n alike, so every line is rejoined with
			    // Environment.NewLine and no break follows the last line.
			    StringBuilder rebuiltText = new StringBuilder();
			    System.IO.StringReader lineReader = new System.IO.StringReader(armoredText);
			    string line;
			    line = lineReader.ReadLine();
			    while(line != null) 
                {
				    rebuiltText.Append(line);
				    line = lineReader.ReadLine();
				    if(line != null)
					    rebuiltText.Append(lEndline);
			    }

			    // ASCII encoding replaces any non-ASCII character with '?' in the rebuilt stream.
			    ret = new MemoryStream(BaseLib.AsciiGetBytes(rebuiltText.ToString()));			
			    return ret;
		    }

		    /// <summary>
		    /// Copies the rest of inputStream into a new MemoryStream and rewinds it so callers
		    /// read from the start.
		    /// </summary>
		    private static Stream createMemoryStream(Stream inputStream) 
		    {
			    MemoryStream mem = new MemoryStream();
			    PipeAll(inputStream, mem);
			    mem.Position = 0L;

			    return mem;
		    }

		    /// <summary>
		    /// Copies until Read returns 0; neither stream is flushed, rewound or closed.
		    /// </summary>
		    internal static void PipeAll(
			    Stream	    inStr, 
			    Stream		outStr) 
		    {
                byte[] bytes = new byte[DEFAULT_BUFFER_SIZE];
			    int numRead;
			    while ((numRead = inStr.Read(bytes, 0, bytes.Length)) > 0) {
				    outStr.Write(bytes, 0, numRead);
			    }
		    }

		
		/// <summary>
		/// Finds and unlocks a private key. A keyID of 0 picks the first encryption-capable key
		/// across all rings in bundle order, and falls through if there is none. A
		/// PgpSecretKeyRingBundleX509 then yields its first ring's master key whatever the keyID.
		/// Otherwise the key is looked up by ID, and null is returned when it is absent.
		/// </summary>
		internal static PgpPrivateKey GetPrivateKey(PgpSecretKeyRingBundle pgpSec, long keyID, char[] pass) {
            if (keyID == 0)
            {
                //if no keyid selected then find the first encryption compatible key

                foreach (PgpSecretKeyRing ring in pgpSec.GetKeyRings())
                {
                    foreach (PgpSecretKey secret_key in ring.GetSecretKeys())
                    {
                        if (secret_key.PublicKey.IsEncryptionKey)
                        {
                            return ExtractPrivateKey(secret_key, new string(pass));
                        }
                    }
                }
            }
            if (pgpSec is PgpSecretKeyRingBundleX509)
            {

                foreach (PgpSecretKeyRing ring in pgpSec.GetKeyRings())
                {
                    // Returns on the first iteration; bundles built by
                    // CreatePgpSecretKeyRingBundleFromX509 hold one ring with one key.
                    return ExtractPrivateKey(ring.GetSecretKey(), new string(pass));
                }

            }

            PgpSecretKey pgpSecKey = pgpSec.GetSecretKey(keyID);
            if (pgpSecKey == null) {
                    return null;
            }

			PgpPrivateKey pgpPrivKey = ExtractPrivateKey(pgpSecKey, new string(pass));

            return pgpPrivKey;
		}
		/// <summary>
		/// Unlocks pgpSec with the password, treating null as empty; a failure is rethrown as
		/// WrongPasswordException or PGPException.
		/// </summary>
		internal static PgpPrivateKey ExtractPrivateKey(PgpSecretKey pgpSec, string privateKeyPassword) {

			PgpPrivateKey pgpPrivKey = null;
			
			try {

                if (privateKeyPassword == null)
                    privateKeyPassword = string.Empty;

				  pgpPrivKey = pgpSec.ExtractPrivateKey(privateKeyPassword.ToCharArray());
			}

			catch (PgpException pgpex) {
				// A message that starts with "checksum mismatch", in any case, is treated as a
				// wrong password; any other PgpException is rethrown through newPGPException.
				if (pgpex.Message.ToLower().StartsWith("checksum mismatch"))   
				{
					throw new WrongPasswordException("Secret key password is incorrect", pgpex);
				}
				throw newPGPException(pgpex);

			}

			return pgpPrivKey;
		}


        /// <summary>
        /// Closes s if it is not null and ignores any IOException from Close.
        /// </summary>
        internal static void CloseAsciiStream(Stream s)
        {
            try
            {
                if (s != null)
                {
                    s.Close();
                }
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Writes bytes from 0 up to mem.Position, not mem.Length, so the caller must leave
        /// Position at the end of the data.
        /// </summary>
        internal static void WriteLiteralData(Stream lOut, MemoryStream mem)
        {
            lOut.Write(mem.GetBuffer(), 0, (int)mem.Position);
        }

        /// <summary>
        /// An ArrayList gets its bulk AddRange; other lists are filled one item at a time in source
        /// order.
        /// </summary>
        internal static void AddRange(IList destination, object[] source)
        {
            if (destination is ArrayList)
            {
                ((ArrayList)destination).AddRange(source);
            }
            else
            {
                foreach (object o in source)
                {
                    destination.Add(o);
                }
            }
        }

        /// <summary>
        /// Decodes only up to buffer.Position, so the stream must still be positioned at the end of
        /// what was written.
        /// </summary>
        internal static string AsciiGetString(System.IO.MemoryStream buffer)
        {
            return EncodingGlobal.ASCII.GetString(buffer.GetBuffer(), 0, (int)buffer.Position);
        }

        internal static string AsciiGetString(byte[] buffer)
        {
            return EncodingGlobal.ASCII.GetString(buffer, 0, buffer.Length);
        }

        internal static string AsciiGetString(byte[] buffer, int length)
        {
            return EncodingGlobal.ASCII.GetString(buffer, 0, length);
        }

        internal static byte[] AsciiGetBytes(string s)
        {
            return EncodingGlobal.ASCII.GetBytes(s);
        }

        internal static string UTF8GetString(byte[] bytes)
        {
            return EncodingGlobal.UTF8.GetString(bytes);
        }

        internal static string UTF8GetString(System.IO.MemoryStream buffer)
        {
            // Like the ASCII overload, this reads only up to buffer.Position.
            return EncodingGlobal.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Position);
        }

        /// <summary>
        /// Only valid when list is an ArrayList; the cast fails for any other IList.
        /// </summary>
        internal static T[] ToArray<T>(IList list)
        {
            return (T[])((ArrayList)list).ToArray(typeof(T));
        }

        #region Backport

        /// <summary>
        /// Factories for the non-generic ArrayList and Hashtable, handed out behind the IList and
        /// IDictionary interfaces.
        /// </summary>
        internal static IList CreateArrayList()
        {
            return new ArrayList();
        }
        internal static IList CreateArrayList(int capacity)
        {
            return new ArrayList(capacity);
        }
        internal static IList CreateArrayList(ICollection collection)
        {
            return new ArrayList(collection);
        }
        /// <summary>
        /// Adds items one by one, since a plain IEnumerable gives no count to size the list.
        /// </summary>
        internal static IList CreateArrayList(IEnumerable collection)
        {
            ArrayList arrayList = new ArrayList();
            foreach (object o in collection)
                arrayList.Add(o);
            return arrayList;
        }
        internal static IDictionary CreateHashtable()
        {
            return new Hashtable();
        }
        internal static IDictionary CreateHashtable(int capacity)
        {
            return new Hashtable(capacity);
        }
        internal static IDictionary CreateHashtable(IDictionary dictionary)
        {
            return new Hashtable(dictionary);
        }
        /// <summary>
        /// Copies items in enumeration order into an array sized from Count.
        /// </summary>
        internal static T[] ToArray<T>(ICollection list)
        {
            T[] items = new T[list.Count];
            IEnumerator enumerator = list.GetEnumerator();
            int count = 0;
            while (enumerator.MoveNext())
            {
                items[count] = (T)enumerator.Current; ;
                count++;
            }
            return items;
        }

        #endregion
    }
}

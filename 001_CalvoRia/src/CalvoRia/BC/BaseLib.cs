/*
 * Loads OpenPGP public and secret key ring bundles from arbitrary input, extracts private keys
 * from them, and supplies stream, text and collection helpers. The two bundle loaders buffer the
 * input and pass it through CleanGnuPGBackupKeys to normalize armored text. They then read it with
 * the Sub methods, block by block when armored, and return the first block that yields any rings.
 * When armored input yields none, the raw bytes are retried as an X.509 certificate or PKCS#12
 * store and converted into a single-key bundle; an empty bundle is the last result. GetPrivateKey
 * picks a secret key from a bundle, and ExtractPrivateKey reports a failed passphrase check as
 * WrongPasswordException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.Security;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Crypto.Parameters;

namespace CalvoRia.BC
{
	[Serializable]
	internal class BaseLib
	{
        public BaseLib() { }

		internal const string NOT_A_VALID_OPENPGP_MESSAGE = "The supplied data is not a valid OpenPGP message";
		internal const string UNKNOWN_MESSAGE_FORMAT = "Unknown message format: ";
		/// <summary>
		/// Size of the scratch buffer that PipeAll allocates on every call: 1 MiB.
		/// </summary>
		internal const int DEFAULT_BUFFER_SIZE = 1024 * 1024;
		internal const StringComparison INVARIANT_CULTURE = StringComparison.InvariantCultureIgnoreCase;

        #region UTILS METHODS

        /// <summary>
        /// The new stream shares the backing array of s instead of copying it, starts at position 0
        /// and is limited to s.Length bytes; GetBuffer throws when s was built without an exposed
        /// buffer.
        /// </summary>
        internal static MemoryStream MakeMemoryStream(MemoryStream s)
        {
            return new MemoryStream(s.GetBuffer(), 0, (int)s.Length);
        }

        internal static string GetNewLine()
        {
            return Environment.NewLine;
        }

        /// <summary>
        /// An exception already of the project's type is returned unchanged. Otherwise only its
        /// message and inner exception carry over, so the original PgpException object and its
        /// stack trace are not kept.
        /// </summary>
        internal static Pgp.PGPException newPGPException(PgpException e)
        {
            if (e is Pgp.PGPException)
            {
                return e as Pgp.PGPException;
            }
            else
            {
                return new Pgp.PGPException(e.Message, e.InnerException);
            }
        }
        #endregion

        #region X.509 support

        /// <summary>
        /// Format a X500 X509 name into the style expected by OpenPGP
        /// </summary>
        /// <param name="name">The name to format</param>
        /// <returns>An OpenPGP like string</returns>
        internal static string CreateAliasFromX509Name(X509Name name)
        {
            StringBuilder builder = new StringBuilder();

            IList oidList = name.GetOidList();
            IList valueList = name.GetValueList();

            // for OpenPGP the subject must be formated in the reverse order
            for (int i = oidList.Count - 1; i >= 0; i--)
            {
                // Entries whose OID is not a DerObjectIdentifier are skipped but still get a
                // separator. Example: OIDs C, O, CN with values DE, Org, user give "CN=user,
                // O=Org, C=DE".
                if (oidList[i] is DerObjectIdentifier)
                {
                    DerObjectIdentifier oid = (DerObjectIdentifier)oidList[i];
                    builder.Append(X509Name.DefaultSymbols[oid]).Append("=").Append(valueList[i]);
                }

                if (i != 0)
                {
                    builder.Append(", ");
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Creates PgpSecretKeyRingBundle from X.509 PKCS#12 stream 
        /// </summary>
        /// <param name="p12Stream">The input steam from where the key will be read</param>
        /// <param name="password">The password used to open the PKCS#12 container</param>
        /// <returns>Key ring bundle</returns>
        internal static PgpSecretKeyRingBundle CreatePgpSecretKeyRingBundleFromX509(Stream p12Stream, string password)
        {
            // A null password is treated as empty; the same password opens the PKCS#12 store and
            // later protects the generated secret key.
            if (password == null)
            {
                password = string.Empty;
            }

            // Replaced by the certificate's NotBefore once a key entry is found; if none is found
            // the method throws below.
            DateTime creationDate = DateTime.Now;  
            Pkcs12Store store = new Pkcs12Store(p12Stream, password.ToCharArray());

            IEnumerator aliasEnumerator = store.Aliases.GetEnumerator();

            AsymmetricKeyEntry privKey = null;
            string alias = string.Empty;
            string KeyUserID = string.Empty;
            // Only the first alias holding a private key is used. Its certificate subject becomes
            // the user ID and its NotBefore the key creation time, so the same store always yields
            // the same key ID. That ID also matches what
            // CreatePgpPublicKeyRingBundleFromX509Stream derives from the same certificate.
            while (aliasEnumerator.MoveNext())
            {
                alias = (string)aliasEnumerator.Current;
                if (store.IsKeyEntry(alias))
                {
                    privKey = store.GetKey(alias);
                    X509CertificateEntry certEntry = store.GetCertificate(alias);
                    KeyUserID = CreateAliasFromX509Name(certEntry.Certificate.SubjectDN);
                    creationDate = certEntry.Certificate.NotBefore;
                    break;
                }
            }

            if (privKey == null)
            {
                throw new Pgp.Exceptions.WrongPrivateKeyException("No private key found in this stream.");
            }

            // Only RSA keys carrying CRT parameters pass; any other key type raises
            // WrongPrivateKeyException.
            if (!(privKey.Key is RsaPrivateCrtKeyParameters))
            {
                throw new Pgp.Exceptions.WrongPrivateKeyException("The supplied key is not an Rsa key. Key type is : " + privKey.Key);
            }

            RsaPrivateCrtKeyParameters p = (RsaPrivateCrtKeyParameters)privKey.Key;
            // The public half is rebuilt from the modulus and public exponent, and the private
            // half copies every CRT component.
            AsymmetricCipherKeyPair pair = new AsymmetricCipherKeyPair(
                new RsaKeyParameters(false, p.Modulus, p.PublicExponent),
                new RsaPrivateCrtKeyParameters(p.Modulus, p.PublicExponent, p.Exponent, p.P, p.Q, p.DP, p.DQ, p.QInv));
            PgpKeyPair pKp = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, pair, creationDate);
            PgpSignatureSubpacketGenerator hashPkt = new PgpSignatureSubpacketGenerator();
            // Marks the user ID as primary in the self-signature's hashed subpackets, without the
            // critical flag.
            hashPkt.SetPrimaryUserId(false, true);
            PgpSignatureSubpacketVector signHashedSubPack = hashPkt.Generate();

            // 0x10 is the value of PgpSignature.DefaultCertification, the certification type of
            // the self-signature binding KeyUserID to the key.
            PgpKeyRingGenerator keyGenerator = new PgpKeyRingGenerator(
                0x10, // no idea what this is
                pKp, // the key pair
                KeyUserID, // key user id
                SymmetricKeyAlgorithmTag.Cast5, // cipher for wrapping // default
                password.ToCharArray(), // the private key password
                true, // is this keyring used as master key for further signing?
                signHashedSubPack,
                null,
                new SecureRandom());

            PgpSecretKeyRing ring = keyGenerator.GenerateSecretKeyRing();

            // The X509 subtype lets GetPrivateKey recognize this single-ring bundle and ignore the
            // requested key ID.
            return new PgpSecretKeyRingBundleX509(ring.GetEncoded());
        }

        /// <summary>
        /// Creates PgpPublicKeyRingBundle from a DER raw stream representing the key.
        /// This function is a workaround for a situation when X.509 certificate is passed
        /// instead of a PGP keyring
        /// </summary>
        /// <param name="inStream">The input DER stream</param>
        /// <returns>Key ring bundle</returns>
        internal static PgpPublicKeyRingBundle CreatePgpPublicKeyRingBundleFromX509Stream(Stream inStream)
        {
            // Reads one certificate from the stream's current position. A null result means none
            // was found and becomes a CertificateException, which CreatePgpPublicKeyRingBundle
            // catches.
            X509CertificateParser p12Parser = new X509CertificateParser();

            X509Certificate cert = p12Parser.ReadCertificate(inStream);
            if (cert == null)
            {
                throw new CertificateException();
            }

            AsymmetricKeyParameter pubK = cert.GetPublicKey();
            if (pubK is RsaKeyParameters)
            {
                // The creation time is NotBefore, as in the secret-key conversion, so both sides
                // derive the same key ID. The ring holds only this key, with no user ID or
                // signature.
                PgpPublicKey myKey = new PgpPublicKey(PublicKeyAlgorithmTag.RsaGeneral, pubK, cert.NotBefore);
                PgpPublicKeyRing myKeyRing = new PgpPublicKeyRing(myKey.GetEncoded());
                PgpPublicKeyRingBundle myKeyBundle = new PgpPublicKeyRingBundleX509(myKeyRing.GetEncoded());

                return myKeyBundle;
            }
            else
            {
                throw new CertificateException("No X.509 RSA key found");
            }
        }

        /// <summary>
        /// Creates PgpPublicKeyRingBundle from a raw stream. This method
        /// determines the type of raw stream automatically 
        /// </summary>
        /// <param name="inStream">The input stream</param>
        /// <returns>Key ring bundle</returns>
        internal static PgpPublicKeyRingBundle CreatePgpPublicKeyRingBundle(Stream inStream)
        {
            // A seekable input is used as is and rewound to 0, so reading starts at its beginning
            // rather than at its current position; other inputs are copied into memory first.
            Stream inStreamInMemory = new MemoryStream();
            if (inStream.CanSeek)
            {
                inStreamInMemory = inStream;
            }
            else
            {
                PipeAll(inStream, inStreamInMemory);
            }

            inStreamInMemory.Position = 0;
            inStream = inStreamInMemory;

            // CleanGnuPGBackupKeys consumes the buffered stream and returns a new one, so
            // inStreamInMemory still holds the uncleaned bytes for the X.509 retry below.
            inStream = CleanGnuPGBackupKeys(inStream); // fix because of not a good created key export with GnuPG.
            inStream = PgpUtilities.GetDecoderStream(inStream);

            // Armored input may hold several armor blocks, and each Sub call reads one. The first
            // block that yields any ring wins, and a block ending in an unknown key packet stops
            // the scan.
            if (inStream is ArmoredInputStream)
            {
                ArmoredInputStream inArmoredStream = (ArmoredInputStream)inStream;
                while (!inArmoredStream.IsEndOfStream())
                {
                    PgpPublicKeyRingBundle keyRing = null;
					bool mustStop = false;
					keyRing = CreatePgpPublicKeyRingBundleSub(inArmoredStream, out mustStop);
                    if (keyRing.Count > 0)
                    {
                        return keyRing;
                    }

					if (mustStop)
					{
						break;
					}
                }
            }
            else
            {
                // Binary input gets a single pass, and its result is returned even when empty, so
                // the X.509 fallback is reached only from armored input.
                bool mustStop = false;
                return CreatePgpPublicKeyRingBundleSub(inStream, out mustStop);
            }

            // Rewinds to the original, uncleaned bytes so the certificate parser sees them as
            // given.
            inStreamInMemory.Position = 0;
            inStream = inStreamInMemory;

			try
			{
				return CreatePgpPublicKeyRingBundleFromX509Stream(inStream);
			}
			catch (CertificateException) {}
            
            // Neither key rings nor an RSA certificate were found, so the result is an empty
            // bundle rather than an exception.
            return new PgpPublicKeyRingBundle((IEnumerable)CreateArrayList());
        }

        private static PgpPublicKeyRingBundle CreatePgpPublicKeyRingBundleSub(Stream inStream, out bool mustStop)
        {
            mustStop = false;

            PgpObjectFactory2 factory = new PgpObjectFactory2(inStream);
            factory.LoadingKey = true;

            IDictionary keyRingList = CreateHashtable();

            try
            {
                PgpObject obj = null;

                // Objects other than public key rings are skipped. Rings are keyed by their master
                // key ID, so a later ring with an ID already seen is dropped and the first one
                // kept. Hashtable ordering means the bundle's ring order need not follow the
                // input.
                while ((obj = factory.NextPgpObject()) != null)
                {
                    if (obj is PgpPublicKeyRing)
                    {
                        PgpPublicKeyRing myPkrr = (PgpPublicKeyRing)obj;
                        if (!keyRingList.Contains(myPkrr.GetPublicKey().KeyId))
                        {
                            keyRingList.Add(myPkrr.GetPublicKey().KeyId, myPkrr);
                        }
                    }
                }
            }
            catch (UnknownKeyPacketsException)
            {
                // An unknown key packet ends reading, but the rings collected so far are still
                // returned; mustStop tells the caller not to try further armor blocks.
                mustStop = true;
            }

            return new PgpPublicKeyRingBundle((IEnumerable)keyRingList.Values);
        }


        /// <summary>
        /// Creates PgpSecretKeyRingBundle from a raw stream. This method
        /// determines the type of raw stream automatically
        /// </summary>
        /// <param name="inputStream">The input stream</param>
        /// <param name="password">The password, cannot be null</param>
        /// <returns>Key ring bundle</returns>
        internal static PgpSecretKeyRingBundle CreatePgpSecretKeyRingBundle(Stream inputStream, string password)
        {
            // Uses the same buffering, cleaning and block scan as CreatePgpPublicKeyRingBundle;
            // only the fallback differs.
            Stream inStreamInMemory = new MemoryStream();
            if (inputStream.CanSeek)
            {
                inStreamInMemory = inputStream;
            }
            else
            {
                PipeAll(inputStream, inStreamInMemory);
            }

            inStreamInMemory.Position = 0;
            inputStream = inStreamInMemory;

            inputStream = CleanGnuPGBackupKeys(inputStream); // fix because of not a good created key export with GnuPG.
            inputStream = PgpUtilities.GetDecoderStream(inputStream);

            if (inputStream is ArmoredInputStream)
            {
                ArmoredInputStream ais = (ArmoredInputStream)inputStream;
                while (!ais.IsEndOfStream())
                {
                    bool mustStop;
                    PgpSecretKeyRingBundle ringColl = CreatePgpSecretKeyRingBundleSub(ais, out mustStop);
                    if (ringColl.Count > 0)
                    {
                        return ringColl;
                    }

                    if (mustStop)
                    {
                        break;
                    }
                }
            }
            else
            {
                bool mustStop;
                return CreatePgpSecretKeyRingBundleSub(inputStream, out mustStop);
            }

            inStreamInMemory.Position = 0;
            inputStream = inStreamInMemory;

            // The fallback treats the raw bytes as a PKCS#12 store opened with password.
            // IOException and InvalidCastException lead to an empty bundle. Any other exception
            // propagates, such as WrongPrivateKeyException for a store without a usable RSA key.
            try
            {
                return CreatePgpSecretKeyRingBundleFromX509(inputStream, password);
            }
            catch (IOException) { }
            catch(System.InvalidCastException) { }

            return new PgpSecretKeyRingBundle((IEnumerable)CreateArrayList());
        }


        private static PgpSecretKeyRingBundle CreatePgpSecretKeyRingBundleSub(Stream inputStream, out bool mustStop)
        {
            mustStop = false;

            PgpObjectFactory2 factory = new PgpObjectFactory2(inputStream);
            factory.LoadingKey = true;

            // Unlike the public variant, rings are kept in input order with no filtering of
            // duplicate key IDs.
            IList secretKeyRingList = CreateArrayList();

            try
            {
                PgpObject obj = null;

                while ((obj = factory.NextPgpObject()) != null)
                {
                    if (obj is PgpSecretKeyRing)
                    {
                        secretKeyRingList.Add(obj);
                    }
                }
            }
            catch (UnknownKeyPacketsException)
            {
                mustStop = true;
            }

            return new PgpSecretKeyRingBundle((IEnumerable)secretKeyRingList);
        }


        internal static Stream CleanGnuPGBackupKeys(Stream inputStream)
        {
            // Copies the rest of the input into memory, consuming the caller's stream, so
            // detection and rewriting work on a seekable copy.
            Stream backStream = createMemoryStream(inputStream);
            if (PgpUtilities.GetDecoderStream(backStream) is ArmoredInputStream)
            {
                backStream.Position = 0;
                MemoryStream modifiedDecKey = new System.IO.MemoryStream();
                long pos = backStream.Position;
                int b;
                // Leading spaces (byte 32) are skipped, and the next three bytes decide whether a
                // "***" preamble precedes the armor.
                b = backStream.ReadByte();
                while (b == 32)
                {
                    b = backStream.ReadByte();
                }

                int b2 = backStream.ReadByte();
                int b3 = backStream.ReadByte();
                Stream resultStream = null;
                if (b == 42 && b2 == 42 && b3 == 42)
                {
                    // Slides a three-byte window until it reads "---", dropping everything before
                    // it, then writes the three dashes back. If the input ends first, the copy is
                    // returned unchanged at position 0.
                    while (b != '-' || b2 != '-' || b3 != '-')
                    {
                        b = b2;
                        b2 = b3;
                        b3 = backStream.ReadByte();
                        if (b3 == -1)
                        {
                            backStream.Position = pos;
                            return backStream;
                        }
                    }

                    modifiedDecKey.WriteByte((byte)'-');
                    modifiedDecKey.WriteByte((byte)'-');
                    modifiedDecKey.WriteByte((byte)'-');

                    while ((b = backStream.ReadByte()) != -1)
                    {
                        modifiedDecKey.WriteByte((byte)b);
                    }
                }
                else
                {
                    // With no preamble, the three bytes already read are put back in front of the
                    // rest of the input.
                    modifiedDecKey.WriteByte((byte)b);
                    modifiedDecKey.WriteByte((byte)b2);
                    modifiedDecKey.WriteByte((byte)b3);
                    Streams.PipeAll(backStream, modifiedDecKey);
                }

                // After the writes, modifiedDecKey.Position equals its length. ASCII decoding
                // turns any byte above 127 into '?'.
                string sModified = BaseLib.AsciiGetString(modifiedDecKey.ToArray(), (int)modifiedDecKey.Position);
                // A doubled carriage return before a line feed becomes one platform newline.
                sModified = sModified.Replace("\r\r\n", BaseLib.GetNewLine());

                // When armor headers are present, every "\r\n\r\n" collapses into one platform
                // newline; the loop below then puts a blank line back after each header line.
                if (sModified.IndexOf("Comment") != -1 || sModified.IndexOf("Version") != -1)
                {
                    sModified = sModified.Replace("\r\n\r\n", BaseLib.GetNewLine());
                }

                int nFromIndex = 0;
                string nlStr = BaseLib.GetNewLine();
                int newLineIdx;
                int nextNewLIneIdx;
                // Each pass finds the next Comment at or after nFromIndex, or else the next
                // Version. It locates the line break after that match and inserts a second one
                // unless one already follows. Comment is searched first, so Version matches are
                // handled only once no Comment remains ahead. nFromIndex++ then moves past the
                // match just handled.
                while (sModified.IndexOf("Comment", nFromIndex) != -1 || sModified.IndexOf("Version", nFromIndex) != -1)
                {
                    if (sModified.IndexOf("Comment", nFromIndex) != -1)
                    {
                        // find comment
                        nFromIndex = sModified.IndexOf("Comment", nFromIndex);

                        // find the next end of line
                        newLineIdx = sModified.IndexOf(nlStr, sModified.IndexOf("Comment", nFromIndex) + 1);

						if (newLineIdx != -1 && !sModified.Substring(newLineIdx + nlStr.Length, nlStr.Length).Equals(nlStr))
						{
							sModified = sModified.Substring(0, newLineIdx + nlStr.Length) + nlStr + sModified.Substring(newLineIdx + nlStr.Length, sModified.Length - (newLineIdx + nlStr.Length));
						}
                    }
                    else // Version
                    {
                        // find the next end of line
                        nextNewLIneIdx = sModified.IndexOf(nlStr, sModified.IndexOf("Version", nFromIndex) + 1);

                        nFromIndex = sModified.IndexOf("Version", nFromIndex);

                        // second line break is missed
						if (!sModified.Substring(nextNewLIneIdx + nlStr.Length, nlStr.Length).Equals(nlStr))
						{
							sModified = sModified.Substring(0, nextNewLIneIdx + nlStr.Length) + nlStr + sModified.Substring(nextNewLIneIdx + nlStr.Length, sModified.Length - (nextNewLIneIdx + nlStr.Length));
						}
                    }

                    nFromIndex++;
                }

                string eolStr = BaseLib.GetNewLine();

                // ReadLine accepts \r, \n or \r\n, and lines are rejoined with
                // Environment.NewLine. Every line break thus ends up in platform form and a
                // trailing line break is dropped; empty text yields an empty stream.
                StringBuilder sb = new StringBuilder();
                StringReader sr = new StringReader(sModified);
                string l = sr.ReadLine();
                do
                {
                    sb.Append(l);
                    l = sr.ReadLine();
                    if (l != null)
                    {
                        sb.Append(eolStr);
                    }
                }
                while (l != null);

                resultStream = new MemoryStream(AsciiGetBytes(sb.ToString()));

                return resultStream;
            }
            else
            {
                // Non-armored input is returned as the in-memory copy with its bytes untouched.
                return backStream;
            }
        }

        #endregion
        
        #region STREAM FUNCTION

        /// <summary>
        /// Copies from the input's current position to its end and rewinds the copy to 0.
        /// </summary>
        private static Stream createMemoryStream(Stream inputStream)
        {
            MemoryStream result = new MemoryStream();
            PipeAll(inputStream, result);
            result.Position = 0;
            return result;
        }

        /// <summary>
        /// Copies until Read returns 0, using a fresh DEFAULT_BUFFER_SIZE buffer per call; the
        /// output is neither flushed nor rewound.
        /// </summary>
        internal static void PipeAll(Stream inStr, Stream outStr)
        {
            byte[] bs = new byte[BaseLib.DEFAULT_BUFFER_SIZE];
            int numRead;

            while ((numRead = inStr.Read(bs, 0, bs.Length)) > 0)
            {
                outStr.Write(bs, 0, numRead);
            }
        }

        #endregion

        #region KEYS

        /// <summary>
        /// To decrypt the supplied key ID needs to match the private key ID of the array.
        /// If the key ID is zero, the first iteration of the array is returned.
        /// </summary>
        /// <param name="pgpSec">File containing our private keys</param>
        /// <param name="keyID">The key ID required. If zero the first key in the array is used.</param>
        /// <param name="pass">Password required to decript the signature.</param>
        /// <returns></returns>
        internal static PgpPrivateKey GetPrivateKey(PgpSecretKeyRingBundle pgpSec, long keyID, char[] pass)
        {
            // With key ID 0, rings and their keys are walked in bundle order, and the first key
            // whose public key is flagged for encryption is extracted. If no key qualifies, the
            // search falls through to the branches below.
            if (keyID == 0)
            {
                foreach (PgpSecretKeyRing skr in pgpSec.GetKeyRings())
                {
                    // iterate until the encryption key is found !!
                    foreach (PgpSecretKey sk in skr.GetSecretKeys())
                    {
                        if (sk.PublicKey.IsEncryptionKey)
                        {
                            return ExtractPrivateKey(sk, new string(pass));
                        }
                    }
                }
            }

            // A bundle built from PKCS#12 holds one ring, so its master secret key is returned
            // whatever keyID was asked for.
            if (pgpSec is PgpSecretKeyRingBundleX509)
            {
                foreach (PgpSecretKeyRing skr in pgpSec.GetKeyRings())
                {
                    // only one key ring in the Bundle !!
                    return ExtractPrivateKey(skr.GetSecretKey(), new string(pass));
                }
            }

            // Otherwise the ID is looked up across the whole bundle; an unknown ID gives null
            // rather than an exception.
            PgpSecretKey secretKey = pgpSec.GetSecretKey(keyID);
            if (secretKey == null)
            {
                return null;
            }

            PgpPrivateKey pgpPrivKey = ExtractPrivateKey(secretKey, new string(pass));

            return pgpPrivKey;
        }

        internal static PgpPrivateKey ExtractPrivateKey(PgpSecretKey pgpSec, string privateKeyPassword)
        {
            PgpPrivateKey pgpPrivKey = null;

            try
            {
                if (privateKeyPassword == null)
                {
                    privateKeyPassword = string.Empty;
                }

                pgpPrivKey = pgpSec.ExtractPrivateKey(privateKeyPassword.ToCharArray());
            }
            catch (PgpException e)
            {
                // A PgpException whose message starts with "checksum mismatch", compared in lower
                // case, is reported as WrongPasswordException; any other PgpException goes through
                // newPGPException.
                if (e.Message.ToLower().StartsWith("checksum mismatch"))
                {
                    throw new Pgp.Exceptions.WrongPasswordException("Secret key password is incorrect.", e);
                }
                else
                {
                    throw newPGPException(e);
                }
            }

            return pgpPrivKey;
        }

        #endregion
        
        #region UTILS METHODS
       
        /// <summary>
        /// Null is ignored and an IOException from Close is swallowed, so this can run in cleanup
        /// paths.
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
            catch (IOException) { }
        }

        /// <summary>
        /// Writes the bytes of mem up to its current Position, not its Length, straight from the
        /// backing array.
        /// </summary>
        internal static void WriteLiteralData(Stream lOut, MemoryStream mem)
        {
            lOut.Write(mem.GetBuffer(), 0, (int)mem.Position);
        }

        /// <summary>
        /// ArrayList targets take the bulk AddRange path; other lists receive items one by one in
        /// source order.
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

        #endregion

        #region STRING UIL

        /// <summary>
        /// Decodes only the bytes before Position, so the stream must sit at the end of what was
        /// written.
        /// </summary>
        internal static string AsciiGetString(MemoryStream buffer)
        {
            return Encoding.ASCII.GetString(buffer.GetBuffer(), 0, (int)buffer.Position);
        }

        internal static string AsciiGetString(byte[] buffer)
        {
            return Encoding.ASCII.GetString(buffer, 0, (int)buffer.Length);
        }

        internal static string AsciiGetString(byte[] buffer, int length)
        {
            return Encoding.ASCII.GetString(buffer, 0, (int)length);
        }

        internal static byte[] AsciiGetBytes(string s)
        {
            return Encoding.ASCII.GetBytes(s);
        }

        internal static string UTF8GetString(byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes);
        }

        internal static string UTF8GetString(MemoryStream buffer)
        {
            // As with the ASCII variant, only the bytes before Position are decoded.
            return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Position);
        }
        #endregion

        #region Logic to fix target FW restrictions


        #region ARRAY LIST

        internal static T[] ToArray<T>(IList list)
        {
            // The list must actually be an ArrayList, or the cast throws InvalidCastException, and
            // every element must be a T.
            return (T[])((System.Collections.ArrayList)list).ToArray(typeof(T));
        }

        internal static IList CreateArrayList()
        {
            return new System.Collections.ArrayList();
        }

        internal static IList CreateArrayList(int capacity)
        {
            return new System.Collections.ArrayList(capacity);
        }

        internal static IList CreateArrayList(ICollection collection)
        {
            return new ArrayList(collection);
        }

        /// <summary>
        /// Copies by enumeration; a call with an ICollection argument binds to the overload above
        /// instead.
        /// </summary>
        internal static IList CreateArrayList(System.Collections.IEnumerable collection)
        {
            System.Collections.ArrayList al = new System.Collections.ArrayList();
            foreach (object o in collection)
            {
                al.Add(o);
            }

            return al;
        }
        #endregion

        #region HASHTABLE

        internal static IDictionary CreateHashtable()
        {
            return new System.Collections.Hashtable();
        }

        internal static IDictionary CreateHashtable(int capacity)
        {
            return new System.Collections.Hashtable(capacity);
        }

        internal static IDictionary CreateHashtable(IDictionary dictionary)
        {
            return new System.Collections.Hashtable(dictionary);
        }

        #endregion

        internal static T[] ToArray<T>(ICollection list)
        {
            // The array is sized from Count and each element is cast to T, so a mismatched element
            // throws InvalidCastException.
            T[] result = new T[list.Count];
            IEnumerator iter = list.GetEnumerator();
            int i = 0;
            while (iter.MoveNext())
            {
                result[i] = (T)iter.Current;
                i++;
            }

            return result;
        }

        #endregion
    }
}

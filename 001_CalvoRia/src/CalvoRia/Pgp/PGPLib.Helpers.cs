/*
 * Supplies the helper side of PGPLib. It picks hash and compression algorithms by reading the
 * preference lists in a recipient key's signatures, and falls back to the configured Hash and
 * Compression settings when no usable preference is found. It turns algorithm names into
 * BouncyCastle tags. It rejects expired or revoked keys unless the matching use flags are set. It
 * writes a marker packet through a non-public BcpgOutputStream method and maps the content data
 * type to a one-letter code. Each preference method gets its default by passing the setting's
 * string form through ParseHashAlgorithm or ParseCompressionAlgorithm, and debug messages are
 * raised only while ng is non-null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using CalvoRia.Pgp.KeyStore;
using CalvoRia.Pgp.KeyStore.KeyProvider;
using CalvoRia.Pgp.Logging;
using CalvoRia.Util;

using StreamUtil = CalvoRia.Pgp.Util.StreamUtil;
using Strings = CalvoRia.Pgp.Util.Strings;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Utilities.Date;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Security;
using FileUtils = CalvoRia.Pgp.Util.FileUtils;
using CalvoRia.Pgp.Exceptions;

namespace CalvoRia.Pgp
{
		/// <summary>
		/// This is the main class of the PGP Lib containing all methods for 
        /// signing, verifying, encrypting and decrypting PGP encrypted files and messages.
        ///
		/// </summary>
		/// <example>
		/// <para>Example of a file encryptions:</para>
		/// <code>
		///    PGPLib pgp = new PGPLib();
		///    pgp.EncryptFile("c:\foo.txt", "c:\foo.txt.pgp", "john_public.asc");
		/// </code>
		/// 
		/// <para>Example of a string encryption :</para>
		/// <code>
		///    PGPLib pgp = new PGPLib();
		///    string msg =  pgp.EncryptStringA("Hello world", File.OpenRead("john_public.asc"), true);
		/// </code>
		/// 
		/// </example>
		/// 
		public partial class PGPLib{
			/// <summary>
			/// Groups the four certification signature type codes from PgpSignature: positive,
			/// casual, none and default.
			/// </summary>
			private static int[] MASTER_KEY_CERTIFICATION_TYPES = {
				PgpSignature.PositiveCertification,
				PgpSignature.CasualCertification,
				PgpSignature.NoCertification,
				PgpSignature.DefaultCertification };

			/// <summary>
			/// Walks the key's signatures until one yields a defined hash id. Within a list, every
			/// id defined in HashAlgorithmTag overwrites the candidate, and the scan stops early
			/// only on the configured default. The result is therefore the default if it is listed,
			/// otherwise the last defined id. For example, with default SHA256 (8), the list [10,
			/// 9, 8, 2] stops at 8, while [10, 2] yields 2.
			/// </summary>
			private HashAlgorithmTag PreferredHash(PgpPublicKey encKey)
			{
                HashAlgorithmTag defaultHash = ParseHashAlgorithm(Hash.ToString());
                int hashAlgorithm = -1;
				IEnumerator signatures = encKey.GetSignatures().GetEnumerator();
				// The -1 sentinel ends the walk once a signature has supplied a defined id. A
				// signature whose list holds no defined id leaves -1 in place, so the next
				// signature is tried. Signatures without hashed subpackets or without the
				// preference are skipped.
				while (hashAlgorithm == -1 && signatures.MoveNext()) {
					PgpSignature signature = (PgpSignature)signatures.Current;
                    if (signature.GetHashedSubPackets() != null && signature.GetHashedSubPackets().GetPreferredHashAlgorithms() != null )
					{
						foreach (int each in signature.GetHashedSubPackets().GetPreferredHashAlgorithms())
						{
							if (Enum.IsDefined(typeof(HashAlgorithmTag), each))
							{
								hashAlgorithm = each;
							}
							// This runs after every element, so a default that appears later in
							// the list still beats earlier defined ids.
							if ((int)defaultHash == hashAlgorithm)
                            break;
                        }
					}
				}

                // With no usable preference, ECDSA keys get SHA-512 whatever Hash is set to, and
                // every other key gets the configured default.
                if (hashAlgorithm == -1)
                {
                    if(encKey.Algorithm == PublicKeyAlgorithmTag.ECDsa)
                    {
                        return HashAlgorithmTag.Sha512;
                    }
                    return defaultHash;
                } else
                {
                    return (HashAlgorithmTag)hashAlgorithm;
                }			
            }

			/// <summary>
			/// Applies the single-key selection rule across the ring's keys in order. Once any
			/// key's signature yields a defined id, the inner loop condition fails for every later
			/// key, so the first key with a usable list decides. A ring without preferences returns
			/// the configured Compression.
			/// </summary>
			internal CompressionAlgorithmTag PreferredCompression(PgpPublicKeyRing encKeyRing)
			{
				// If the Compression setting's name is not accepted by the parser,
				// ArgumentException is thrown before any key is read.
				CompressionAlgorithmTag defaultCompression = ParseCompressionAlgorithm(Compression.ToString());
				int compressionAlgorithm = -1;

				IEnumerator pubKeys = encKeyRing.GetPublicKeys().GetEnumerator();
				while (pubKeys.MoveNext())
				{
					PgpPublicKey encKey = (PgpPublicKey)pubKeys.Current;

					IEnumerator signatures = encKey.GetSignatures().GetEnumerator();
					while (compressionAlgorithm == -1 && signatures.MoveNext())
					{
						PgpSignature signature = (PgpSignature)signatures.Current;
						if (signature.GetHashedSubPackets() != null && signature.GetHashedSubPackets().GetPreferredCompressionAlgorithms() != null)
						{
							foreach (int each in signature.GetHashedSubPackets().GetPreferredCompressionAlgorithms())
							{
								if (Enum.IsDefined(typeof(CompressionAlgorithmTag), each))
								{
									compressionAlgorithm = each;
								}
								if ((int)defaultCompression == compressionAlgorithm)
									break;
							}
						}
					}
				}

				if (compressionAlgorithm == -1)
				{
					return defaultCompression;
				}
				else
				{
					return (CompressionAlgorithmTag)compressionAlgorithm;
				}
			}

			/// <summary>
			/// The first signature whose preference list holds a defined compression id decides.
			/// The result is the configured default if it is listed, else the last defined id in
			/// that list, and the default when no signature qualifies.
			/// </summary>
			internal CompressionAlgorithmTag PreferredCompression(PgpPublicKey encKey)
			{
				CompressionAlgorithmTag defaultCompression = ParseCompressionAlgorithm(Compression.ToString());
				int compressionAlgorithm = -1;

				IEnumerator signatures = encKey.GetSignatures().GetEnumerator();
				while (compressionAlgorithm == -1 && signatures.MoveNext()) { 
					PgpSignature signature = (PgpSignature)signatures.Current;
					if (signature.GetHashedSubPackets() != null && signature.GetHashedSubPackets().GetPreferredCompressionAlgorithms() != null)
					{
						foreach (int each in signature.GetHashedSubPackets().GetPreferredCompressionAlgorithms())
						{
							if (Enum.IsDefined(typeof(CompressionAlgorithmTag), each))
							{
								compressionAlgorithm = each;
							}
							if ((int)defaultCompression == compressionAlgorithm)
								break;
						}
					}
				}                

				if (compressionAlgorithm == -1)
				{
					return defaultCompression;
				} else
				{
					return (CompressionAlgorithmTag)compressionAlgorithm;
				}
			}

		    /// <summary>
		    /// Emits a Marker packet by calling, through reflection, the first non-public instance
		    /// method of BcpgOutputStream whose name ends in WritePacket and that takes three
		    /// parameters. It passes the tag, the body bytes and a flag set to true. If no such
		    /// method exists, nothing is written and no error is raised. If the match expects other
		    /// parameter types, Invoke throws.
		    /// </summary>
		    internal void writeMarker(BcpgOutputStream bcOut)
    		{
                byte[] markerBytes = { 0x50, 0x47, 0x50 }; // string PGP;
                
                MethodInfo[] methods = typeof(BcpgOutputStream).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (MethodInfo methodInfo in methods)
                {
                    if (methodInfo.Name.EndsWith("WritePacket") && methodInfo.GetParameters().Length == 3)                      
                    {
                        methodInfo.Invoke(bcOut, new object[] { PacketTag.Marker, markerBytes, true });
                        break;
                    }
                }
            }

            /// <summary>
            /// Throws KeyIsExpiredException when the key's validity period has run out. A null key,
            /// or useExpiredKeys set to true, returns without any check.
            /// </summary>
            private void CheckKeyIsExpired(PgpPublicKey key)
            {
                if (key == null)
                    return;

                // Check key expiration
                if (this.useExpiredKeys == true)
                {
                    // we allow expired keys usage
                    return;
                }


                // A ValidDays value of zero or less is treated as no expiry, so such keys always
                // pass.
                if (key.ValidDays <= 0)
                    return;

                // Example: a key created 40 days before now with ValidDays 30 expired 10 days ago,
                // which is earlier than DateTime.Now, so the exception is thrown.
                if (key.CreationTime.AddDays(key.ValidDays) < DateTime.Now)
                {
                    string userId = string.Empty;
                    // Only the first user id goes into the message, and a key with none shows
                    // empty brackets.
                    IEnumerator uIds = key.GetUserIds().GetEnumerator();
                    if (uIds.MoveNext())
                    {
                        userId = (string)uIds.Current;
                    }

                    throw new KeyIsExpiredException("The key with Key Id:" + KeyPairInformation.KeyIdToHex(key.KeyId) +
                        " [" + userId + "] has expired. See PGPLib.UseExpiredKeys for more information.");
                }
            }

            /// <summary>
            /// Mirrors CheckKeyIsExpired for revocation. A null key or useRevokedKeys skips the
            /// check; otherwise IsRevoked decides and the message names the first user id.
            /// </summary>
            private void CheckKeyIsRevoked(PgpPublicKey key)
            {
                if (key == null)
                    return;

                if (this.useRevokedKeys == true)
                {
                    // we allow revoked keys usage
                    return;
                }

                if (key.IsRevoked())
                {
                    string userId = "";
                    IEnumerator uIds = key.GetUserIds().GetEnumerator();
                    if (uIds.MoveNext())
                    {
                        userId = (string)uIds.Current;
                    }

                    throw new KeyIsRevokedException("The key with Key Id:" + KeyPairInformation.KeyIdToHex(key.KeyId) +
                        " [" + userId + "] is revoked. See PGPLib.UseRevokedKeys for more information.");
                }
            }

            /**
            * Parse compression algorithm
            * 
            *  @param compressionAlgorithmType Compression algorithm name. One of ZLIB, ZIP, UNCOMPRESSED, BZIP2
            */
            internal static CompressionAlgorithmTag ParseCompressionAlgorithm(string compressionAlgorithmType)
            {
                string minusDash = compressionAlgorithmType;
                // Matching ignores case, so "zlib" and "ZLib" both map to ZLib. A null argument
                // matches no branch and falls through to the ArgumentException.
                if ("ZLIB".Equals(minusDash, StringComparison.InvariantCultureIgnoreCase))
                {
                    return CompressionAlgorithmTag.ZLib;
                }
                else if ("ZIP".Equals(minusDash, StringComparison.InvariantCultureIgnoreCase))
                {
                    return CompressionAlgorithmTag.Zip;
                }
                else if ("UNCOMPRESSED".Equals(minusDash, StringComparison.InvariantCultureIgnoreCase))
                {
                    return CompressionAlgorithmTag.Uncompressed;
                }
                else if ("BZIP2".Equals(minusDash, StringComparison.InvariantCultureIgnoreCase))
                {
                    return CompressionAlgorithmTag.BZip2;
                }
                else
                {
                    throw new ArgumentException("Wrong value for parameter compressionAlgorithm : " + compressionAlgorithmType
                            + ". Must be one of ZLIB, ZIP, UNCOMPRESSED, BZIP2");
                }
            }

            /**
             * Parse hashing algorithm
             * 
             *  @param hashingAlgorithmType Hash algorithm name. One of SHA256, SHA384, SHA512, SHA224, SHA1, MD5, RIPEMD160, MD2 
             */
            internal static HashAlgorithmTag ParseHashAlgorithm(string hashingAlgorithmType)
            {
                // Uses the same case-insensitive chain as the compression parser. Any name outside
                // the eight listed, null included, reaches the throw.
                if ("SHA256".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                {
                    return HashAlgorithmTag.Sha256;
                }
                else if ("SHA384".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                {
                    return HashAlgorithmTag.Sha384;
                }
                else if ("SHA512".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                {
                    return HashAlgorithmTag.Sha512;
                }
                else if ("SHA224".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                {
                    return HashAlgorithmTag.Sha224;
                }
                else if ("SHA1".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                {
                    return HashAlgorithmTag.Sha1;
                }
                else if ("MD5".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                {
                    return HashAlgorithmTag.MD5;
                }
                else if ("RIPEMD160".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                {
                    return HashAlgorithmTag.RipeMD160;
                }
                else if ("MD2".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                {
                    return HashAlgorithmTag.MD2;
                }
                else
                {
                    throw new ArgumentException("Wrong value for parameter hashingAlgorithm : " + hashingAlgorithmType
                            + ". Must be one of SHA256, SHA384, SHA512, SHA224, SHA1, MD5, RIPEMD160, MD2");
                }
            }

            /**
            * Parse symmetric algorithm
            * 
            *  @param symmetricAlgorithmType Symmetric algorithm is one of TRIPLE_DES, AES_128, AES_192, AES_256, TWOFISH, BLOWFISH, IDEA, CAST5, DES, SAFER
            */
            internal static SymmetricKeyAlgorithmTag ParseSymmetricAlgorithm(string symmetricAlgorithmType)
            {
                // Each branch is a case-insensitive name match. Unmatched names, null included,
                // throw an ArgumentException that lists the ten accepted values.
                if ("TRIPLE_DES".Equals(symmetricAlgorithmType, StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    return SymmetricKeyAlgorithmTag.TripleDes;
                }
                else if ("CAST5".Equals(symmetricAlgorithmType, StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    return SymmetricKeyAlgorithmTag.Cast5;
                }
                else if ("BLOWFISH".Equals(symmetricAlgorithmType, StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    return SymmetricKeyAlgorithmTag.Blowfish;
                }
                else if ("AES_128".Equals(symmetricAlgorithmType, StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    return SymmetricKeyAlgorithmTag.Aes128;
                }
                else if ("AES_192".Equals(symmetricAlgorithmType, StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    return SymmetricKeyAlgorithmTag.Aes192;
                }
                else if ("AES_256".Equals(symmetricAlgorithmType, StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    return SymmetricKeyAlgorithmTag.Aes256;
                }
                else if ("TWOFISH".Equals(symmetricAlgorithmType, StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    return SymmetricKeyAlgorithmTag.Twofish;
                }
                else if ("DES".Equals(symmetricAlgorithmType, StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    return SymmetricKeyAlgorithmTag.Des;
                }
                else if ("IDEA".Equals(symmetricAlgorithmType, StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    return SymmetricKeyAlgorithmTag.Idea;
                }
                else if ("SAFER".Equals(symmetricAlgorithmType, StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    return SymmetricKeyAlgorithmTag.Safer;
                }
                else
                {
                    throw new ArgumentException("Wrong value for parameter symmetricAlgorithmType : "
                            + symmetricAlgorithmType
                            + ". Must be one of TRIPLE_DES, CAST5, BLOWFISH, AES_128, AES_192, AES_256, TWOFISH, IDEA, DES, SAFER");
                }
            }

			/// <summary>
			/// Being static, this value is shared by every PGPLib instance in the process.
			/// </summary>
			private static bool nagged = false;

            /// <summary>
            /// Returns the type of contents of this encryption library
            /// </summary>
            /// <returns>'b' for binary, 't' for text, 'u' for UTF-8</returns>
            internal char GetContentType()
			{
                // Any ContentDataType value not named here falls back to 'b', the same as Binary.
                switch (dataType) {
                    case ContentDataType.Binary:
                        return 'b';
                    case ContentDataType.Text:
                        return 't';                
                    case ContentDataType.Utf8:
                        return 'u';                
                    default:
                        return 'b';
                }                
            }

            /// <summary>
            /// Writes the same reference into every slot; a zero-length array is left unchanged.
            /// </summary>
            private void Fill(string[] arr, string value)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    arr[i] = value;
                }
            }

            /// <summary>
            /// Builds a LogEventArgs and passes it to ng with this instance as sender. Nothing is
            /// built or raised while ng is null.
            /// </summary>
            private void Debug(string message)
            {
                if (ng != null)
                {
                    LogEventArgs e = new LogEventArgs(message);
                    ng(this, e);
                }
            }

            /// <summary>
            /// The message is a String.Format pattern with param as {0}. Formatting happens only
            /// when ng is set, so a malformed pattern throws only in that case.
            /// </summary>
            private void Debug(string message, string param)
            {
                if (ng != null)
                {
                    LogEventArgs e = new LogEventArgs(String.Format(message, param));
                    ng(this, e);
                }
            }
        }
}

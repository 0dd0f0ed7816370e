using System;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using CalvoRia.BC;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Makes, verifies and reads cleartext signed messages (RFC 4880, 7): the text stays readable,
    /// followed by an armored signature over its canonical form (lines ended by CR LF, trailing
    /// blanks dropped, the line break before the signature not signed).
    /// </summary>
    internal class ClearSignedHelper
    {
        #region Sign

        /// <summary>Clear-signs the input with a version 4 signature.</summary>
        public void sign(Stream input, PgpSecretKey secretKey, string password, HashAlgorithmTag hash, Stream output)
        {
            Sign(input, secretKey, password, hash, output, false);
        }

        /// <summary>Clear-signs the text with a version 4 signature.</summary>
        public string sign(string input, PgpSecretKey secretKey, string password, HashAlgorithmTag hash)
        {
            return Sign(input, secretKey, password, hash, false);
        }

        /// <summary>Clear-signs the input with a version 3 signature.</summary>
        public void signV3(Stream input, PgpSecretKey secretKey, string password, HashAlgorithmTag hash, Stream output)
        {
            Sign(input, secretKey, password, hash, output, true);
        }

        /// <summary>Clear-signs the text with a version 3 signature.</summary>
        public string signV3(string input, PgpSecretKey secretKey, string password, HashAlgorithmTag hash)
        {
            return Sign(input, secretKey, password, hash, true);
        }

        private string Sign(string input, PgpSecretKey secretKey, string password, HashAlgorithmTag hash, bool v3)
        {
            using (MemoryStream output = new MemoryStream())
            {
                Sign(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(input)), secretKey, password, hash, output, v3);
                return BaseLib.UTF8GetString(output.ToArray());
            }
        }

        private void Sign(Stream input, PgpSecretKey secretKey, string password, HashAlgorithmTag hash, Stream output, bool v3)
        {
            PgpPrivateKey privateKey = BaseLib.ExtractPrivateKey(secretKey, password);
            MemoryStream text = new MemoryStream();
            BaseLib.PipeAll(input, text);
            byte[] canonical = Canonical(text.ToArray());

            PgpSignature signature;
            if (v3)
            {
                PgpV3SignatureGenerator generator = new PgpV3SignatureGenerator(secretKey.PublicKey.Algorithm, hash);
                generator.InitSign(PgpSignature.CanonicalTextDocument, privateKey);
                generator.Update(canonical);
                signature = generator.Generate();
            }
            else
            {
                PgpSignatureGenerator generator = new PgpSignatureGenerator(secretKey.PublicKey.Algorithm, hash);
                generator.InitSign(PgpSignature.CanonicalTextDocument, privateKey);
                foreach (string userId in secretKey.PublicKey.GetUserIds())
                {
                    PgpSignatureSubpacketGenerator subpackets = new PgpSignatureSubpacketGenerator();
                    subpackets.SetSignerUserId(false, userId);
                    generator.SetHashedSubpackets(subpackets.Generate());
                    break;
                }
                generator.Update(canonical);
                signature = generator.Generate();
            }

            // The armor escapes lines that start with a dash; the line break after the text
            // belongs to the armor, so that the signature armor starts on its own line.
            ArmoredOutputStream armor = new ArmoredOutputStream(output);
            armor.BeginClearText(hash);
            armor.Write(text.GetBuffer(), 0, (int)text.Length);
            byte[] newLine = BaseLib.AsciiGetBytes(BaseLib.GetNewLine());
            armor.Write(newLine, 0, newLine.Length);
            armor.EndClearText();
            signature.Encode(new BcpgOutputStream(armor));
            BaseLib.CloseAsciiStream(armor);
        }

        #endregion

        #region Verify and extract

        /// <summary>
        /// Writes the text of the message to output and checks its signature with the signer's key,
        /// taken from publicKeyStream or else from keyStore. False when no key is found or the
        /// signature does not match.
        /// </summary>
        public bool verify(ArmoredInputStream input, KeyStore keyStore, Stream publicKeyStream, Stream output)
        {
            byte[] text = ReadClearText(input, output);
            PgpSignatureList signatures = (PgpSignatureList)new PgpObjectFactory(input).NextPgpObject();

            for (int i = 0; i < signatures.Count; i++)
            {
                PgpSignature signature = signatures[i];
                PgpPublicKey publicKey = null;
                if (publicKeyStream != null)
                {
                    publicKey = PGPLib.ReadPublicVerificationKey(publicKeyStream, signature.KeyId);
                }
                else if (keyStore != null)
                {
                    publicKey = PGPLib.ReadPublicVerificationKey(keyStore, signature.KeyId);
                }

                if (publicKey != null)
                {
                    signature.InitVerify(publicKey);
                    signature.Update(Canonical(text));
                    return signature.Verify();
                }
            }
            return false;
        }

        /// <summary>Writes the text of the message to output, without checking the signature.</summary>
        public void simpleExtract(ArmoredInputStream input, Stream output)
        {
            ReadClearText(input, output);
        }

        /// <summary>
        /// Reads the (dash-unescaped) text up to the signature armor and writes it to output. The
        /// armor reader hands out the first dash of the signature header line before it leaves
        /// clear text mode: that dash is not text, nor is the line break before it.
        /// </summary>
        private static byte[] ReadClearText(ArmoredInputStream input, Stream output)
        {
            MemoryStream text = new MemoryStream();
            int ch;
            while (input.IsClearText() && (ch = input.ReadByte()) >= 0)
            {
                text.WriteByte((byte)ch);
            }
            if (!input.IsClearText() && text.Length > 0)
            {
                text.SetLength(text.Length - 1);
            }
            if (text.Length > 0 && text.GetBuffer()[text.Length - 1] == '\n')
            {
                text.SetLength(text.Length - (text.Length > 1 && text.GetBuffer()[text.Length - 2] == '\r' ? 2 : 1));
            }
            output.Write(text.GetBuffer(), 0, (int)text.Length);
            return text.ToArray();
        }

        /// <summary>
        /// The signed form of the text: lines without trailing blanks, each line break made CR LF.
        /// </summary>
        private static byte[] Canonical(byte[] text)
        {
            MemoryStream result = new MemoryStream();
            int start = 0;
            while (start < text.Length)
            {
                int end = start;
                while (end < text.Length && text[end] != '\r' && text[end] != '\n')
                {
                    end++;
                }
                int length = end - start;
                while (length > 0 && (text[start + length - 1] == ' ' || text[start + length - 1] == '\t'))
                {
                    length--;
                }
                result.Write(text, start, length);
                if (end < text.Length && text[end] == '\r' && end + 1 < text.Length && text[end + 1] == '\n')
                {
                    end++;
                }
                start = end + 1;
                if (end < text.Length)
                {
                    result.WriteByte((byte)'\r');
                    result.WriteByte((byte)'\n');
                }
            }
            return result.ToArray();
        }

        #endregion
    }
}

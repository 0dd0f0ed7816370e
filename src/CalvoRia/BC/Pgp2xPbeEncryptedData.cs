using CalvoRia.Util;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.IO;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO;
using System;
using System.IO;

namespace CalvoRia.BC
{
    /// <summary>
    /// A packet containing PGP encrypted data, encrypted with a password.
    /// </summary>
    internal class Pgp2xPbeEncryptedData : PgpEncryptedDataList
    {
        /// <summary>
        /// Holds the 10 prefix bytes still encrypted: 8 random bytes followed by 2 check bytes.
        /// </summary>
        private readonly byte[] randomPrefixBytes;
        private readonly BcpgInputStream bcpgInput;
        internal Stream decryptedStream;

        /// <summary>
        /// Matches the 8-byte IDEA block size. The prefix read is this plus the 2 check bytes.
        /// </summary>
        private int RAND_PREFIX_LENGTH = 8;        

        /**
            * Create
            * @throws IOException 
            */
        public Pgp2xPbeEncryptedData(BcpgInputStream bcpgInput)
            : base(bcpgInput)
        {
            this.bcpgInput = bcpgInput;

            byte[] randomPrefixBytes = new byte[RAND_PREFIX_LENGTH + 2];
            // Consumes the prefix here, so GetInputStream later yields only the bytes after it.
            bcpgInput.Read(randomPrefixBytes, 0, RAND_PREFIX_LENGTH + 2);

            this.randomPrefixBytes = randomPrefixBytes;
        }

        /// <summary>
        /// Return the raw input stream for the data stream.
        /// </summary>
        /// <returns>The input stream containing encrypted bytes.</returns>
        public Stream GetInputStream()
        {
            return bcpgInput;

        }

        /// <summary>
        /// <p>
        /// Return an input stream which will bulk decrypts the underlying data
        /// stream from this packet.
        /// </p>
        /// <p>
        /// In the process of de-crypting the data stream we validate the packet,
        /// as this is the only way to be sure we have not been fed
        /// an invalid pass phrase.
        /// </p>
        /// </summary>
        public Stream GetDataStream(
            char[] passPhrase)
        {
            try
            {                               
                //
                // read the indicator bytes
                //
                KeyParameter key = PgpUtilities.MakeKeyFromPassPhrase(
                   SymmetricKeyAlgorithmTag.Idea,
                   null,
                   passPhrase);                
                
                // The algorithm is fixed to IDEA, and the key above is derived for IDEA as well.
                // No algorithm byte is read from the packet.
                SymmetricKeyAlgorithmTag keyAlgorithm = SymmetricKeyAlgorithmTag.Idea;
                
                IBufferedCipher prefixCipher = CipherUtilities.GetCipher(PgpUtilities.GetSymmetricCipherName(keyAlgorithm) + "/CFB/NoPadding");
                // The prefix is decrypted starting from an all-zero IV.
                prefixCipher.Init(false, new ParametersWithIV(key, new byte[prefixCipher.GetBlockSize()]));

                // With an 8-byte block, the 10 prefix bytes come back as 8 here and the last 2
                // from DoFinal.
                byte[] randomPrefix = prefixCipher.ProcessBytes(this.randomPrefixBytes);

                byte[] checkBytes = prefixCipher.DoFinal();

                if (2 < checkBytes.Length)
                {
                    throw new EndOfStreamException("unexpected end of stream.");
                }

                // A matching pass phrase makes the last two random bytes reappear as the two check
                // bytes.
                bool isQuickCheckSuccess =
                    randomPrefix[randomPrefix.Length - 2] == checkBytes[0] &&
                    randomPrefix[randomPrefix.Length - 1] == checkBytes[1];

                //
                // some versions of PGP appear to produce 0 for the extra
                // bytes rather than repeating the two previous bytes
                //
                bool isQuickCheckZero = checkBytes[0] == 0 && checkBytes[1] == 0;

                if (!isQuickCheckSuccess && !isQuickCheckZero)
                {
                    throw new PgpDataValidationException("quick check failed.");
                }               
                byte[] keyIv = new byte[prefixCipher.GetBlockSize()];
                // The second cipher starts from the last 8 encrypted prefix bytes, at offset 10 -
                // 8 = 2, so the body decrypts in step after the check bytes.
                Array.Copy(this.randomPrefixBytes, this.randomPrefixBytes.Length - keyIv.Length, keyIv, 0, keyIv.Length);
                //
                // The Bouncy Castle code specifies the normal IV for the cipher as 0
                // for the standard PGP implementation, then overwrites it with the block 
                // following the checksum.  However we want the following block as the iv
                // even in the standard case so we need to use the extra instance as above.
                //
                IBufferedCipher bodyCipher = CipherUtilities.GetCipher(PgpUtilities.GetSymmetricCipherName(keyAlgorithm) + "/CFB/NoPadding");
                bodyCipher.Init(false, new ParametersWithIV(key, keyIv));

                // Wrap is found by name through reflection, so this depends on that private method
                // existing in the referenced Bouncy Castle build. A failure here reaches the
                // caller as the wrapped PgpException below.
                this.decryptedStream = (BcpgInputStream)ReflectionUtils.CallPrivateStaticMethod(typeof(BcpgInputStream), "Wrap", new CipherStream(GetInputStream(), bodyCipher, null));
                return decryptedStream;
            }
            catch (PgpException e)
            {
                // Pgp exceptions, including the quick check failure, pass through unwrapped so
                // callers can tell a bad pass phrase from a cipher setup error.
                throw e;
            }
            catch (Exception e)
            {
                throw new PgpException("Exception creating cipher", e);
            }
        }

        /// <summary>
        /// Withholds the final 22 bytes of the wrapped stream from readers. GetLookAhead returns
        /// them.
        /// </summary>
        internal class TruncatedStream : BaseInputStream
        {
            private const int LookAheadSize = 22;
            private const int LookAheadBufSize = 512;
            private const int LookAheadBufLimit = LookAheadBufSize - LookAheadSize;

            private readonly Stream inStr;
            private readonly byte[] lookAhead = new byte[LookAheadBufSize];

            private int bufStart;
            private int bufEnd;

            internal TruncatedStream(Stream inStr)
            {
                int count = Streams.ReadFully(inStr, lookAhead, 0, lookAhead.Length);
                // A source shorter than the withheld tail cannot supply it, so it is rejected at
                // construction.
                if (count < LookAheadSize)
                {
                    throw new EndOfStreamException();
                }

                this.inStr = inStr;

                this.bufStart = 0;
                // Example: a full 512-byte first read leaves 490 readable and 22 held back.
                this.bufEnd = count - LookAheadSize;
            }

            private int FillBuffer()
            {
                // A short previous fill means the source has already ended, so there is nothing
                // more to release.
                if (bufEnd < LookAheadBufLimit)
                {
                    return 0;
                }

                // The 22 held bytes move to the front and new data lands after them. Example: for
                // a 600-byte source the second fill reads 88, so 490 + 88 = 578 = 600 - 22 bytes
                // are ever readable.
                Array.Copy(lookAhead, LookAheadBufLimit, lookAhead, 0, LookAheadSize);
                this.bufEnd = Streams.ReadFully(inStr, lookAhead, LookAheadSize, LookAheadBufLimit);
                this.bufStart = 0;

                return bufEnd;
            }
            public override int ReadByte()
            {
                if (this.bufStart < this.bufEnd)
                {
                    return lookAhead[this.bufStart++];
                }

                if (FillBuffer() < 1)
                {
                    return -1;
                }

                return lookAhead[this.bufStart++];
            }

            public override int Read(byte[] buf, int off, int len)
            {
                int avail = this.bufEnd - this.bufStart;
                int outOff = off;
                while (len > avail)
                {
                    Array.Copy(lookAhead, bufStart, buf, outOff, avail);
                    this.bufStart += avail;
                    outOff += avail;
                    len -= avail;

                    if ((avail = FillBuffer()) < 1)
                    {
                        return outOff - off;
                    }
                }

                Array.Copy(lookAhead, bufStart, buf, outOff, len);
                this.bufStart += len;

                return outOff + len - off;
            }

            /// <summary>
            /// Equals the stream's trailing bytes only once every readable byte has been consumed.
            /// </summary>
            internal byte[] GetLookAhead()
            {
                byte[] buf = new byte[LookAheadSize];
                Array.Copy(lookAhead, bufStart, buf, 0, LookAheadSize);
                return buf;
            }
        }
    }
}

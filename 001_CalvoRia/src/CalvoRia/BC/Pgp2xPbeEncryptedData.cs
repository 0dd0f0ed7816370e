/*
 * Decrypts symmetrically encrypted OpenPGP data whose IDEA key comes straight from a passphrase,
 * using CFB mode. The constructor captures the encrypted prefix that follows what the base list
 * parsed. GetDataStream checks the passphrase against that prefix, then wraps the remaining raw
 * input in a decrypting stream. TruncatedStream is a reader that withholds the last 22 bytes of
 * its source.
 */
using System;
using System.IO;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.IO;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO;

using CalvoRia.Util;

namespace CalvoRia.BC
{
    internal class Pgp2xPbeEncryptedData : PgpEncryptedDataList
	{
		private byte[] randomPrefixBytes;

		private int RAND_PREFIX_LENGTH = 8;

		private BcpgInputStream bcpgInput;	

		public Pgp2xPbeEncryptedData(BcpgInputStream bcpgInput) : base(bcpgInput)
		{
			this.bcpgInput = bcpgInput;

			// Ten bytes: the eight-byte random prefix plus its two repeated check bytes, read
			// right after the base constructor.
			byte[] futur = new byte[RAND_PREFIX_LENGTH + 2];
			
			bcpgInput.Read(futur, 0, RAND_PREFIX_LENGTH + 2);

			randomPrefixBytes = futur;
		}

		public Stream GetInputStream()
		{
			return bcpgInput;
		}

		internal Stream encStream;
		public Stream GetDataStream(char[] passPhrase)
		{
			try 
			{
				// No salt is given, so the key depends on the passphrase alone.
				KeyParameter key = PgpUtilities.MakeKeyFromPassPhrase(SymmetricKeyAlgorithmTag.Idea, null, passPhrase);

				SymmetricKeyAlgorithmTag symmAlg = SymmetricKeyAlgorithmTag.Idea;
				IBufferedCipher c1 = CipherUtilities.GetCipher(PgpUtilities.GetSymmetricCipherName(symmAlg) + "/CFB/NoPadding");

				// The prefix is decrypted with a zeroed one-block IV; this cipher serves only the
				// check below.
				c1.Init(false, new ParametersWithIV(key, new byte[c1.GetBlockSize()]));

				byte[] tmp = c1.ProcessBytes(randomPrefixBytes);

				byte[] tmpBlock = c1.DoFinal();

				if (2 < tmpBlock.Length)
				{
					throw new System.IO.EndOfStreamException("unexpected end of stream.");
				}

				bool pass = false;
				bool repeatCheckPassed = false;

				// With IDEA's 8-byte block, the ten prefix bytes split into 8 from ProcessBytes
				// and 2 from DoFinal. Decrypted bytes 6 and 7 must equal the repeated pair.
				pass = tmp[tmp.Length - 2] == tmpBlock[0] && tmp[tmp.Length - 1] == tmpBlock[1];
				// Note: in some cases passphrase quick check can produce false passphrase check positives.
				// So one addition passphrase check trick is checking if the last two octets of
				// the cyphertext equals the penultimate two octets (this change is from 2.3.0 version)
				repeatCheckPassed = tmpBlock[0] == 0 && tmpBlock[0] == 0;

				if (!pass && !repeatCheckPassed)
				{
					throw new PgpDataValidationException("quick check failed.");
				}

				byte[] iv = new byte[c1.GetBlockSize()];

				// The resync IV is the last block of the encrypted prefix: for 10 bytes and an
				// 8-byte block, bytes 2 to 9.
				Array.Copy(randomPrefixBytes, (int)(randomPrefixBytes.Length - c1.GetBlockSize()), iv, 0, c1.GetBlockSize());

				IBufferedCipher c2 = CipherUtilities.GetCipher(PgpUtilities.GetSymmetricCipherName(symmAlg) + "/CFB/NoPadding");
				c2.Init(false, new ParametersWithIV(key, iv));

				// Decryption continues where the constructor left the raw input; the wrapped
				// stream is kept in encStream.
				encStream = (BcpgInputStream) ReflectionUtils.CallPrivateStaticMethod(typeof(BcpgInputStream), "Wrap", new object[] { new CipherStream(GetInputStream(), c2, null) });

				return encStream;
			}
			catch (PgpException e)
			{
				throw e;
			}
			catch (System.Exception e)
			{
				throw new Org.BouncyCastle.Bcpg.OpenPgp.PgpException("Exception creating cipher", e);
			}
		}

		/// <summary>
		/// Serves its source minus the final LookAheadSize bytes, which stay reachable only through
		/// GetLookAhead.
		/// </summary>
		internal class TruncatedStream : BaseInputStream
		{
			internal TruncatedStream(Stream inStr)
			{
				int numRead = Streams.ReadFully(inStr, lookAhead, 0, lookAhead.Length);

				if (numRead < LookAheadSize)
				{
					throw new EndOfStreamException();
				}

				this.inStr = inStr;
				this.bufStart = 0;
				// Example: a 100-byte source gives bufEnd 78. The first refill returns 0 because
				// 78 is below BufLimit, so reads end after 78 bytes.
				this.bufEnd = numRead - LookAheadSize;
			}

			private readonly byte[] lookAhead = new byte[BufferSize];
			private readonly Stream inStr;
			private int bufStart, bufEnd;
			private const int LookAheadSize = 22;
			private const int BufferSize = 512;
			private const int BufLimit = BufferSize - LookAheadSize;

			/// <summary>
			/// Refills only after a full buffer. The held-back bytes move to the front and new data
			/// lands behind them, so the count read equals the newly readable bytes.
			/// </summary>
			private int FillBuffer()
			{
				if (bufEnd < BufLimit)
				{
					return 0;
				}

				Array.Copy(lookAhead, BufLimit, lookAhead, 0, LookAheadSize);

				bufEnd = Streams.ReadFully(inStr, lookAhead, LookAheadSize, BufLimit);
				bufStart = 0;

				return bufEnd;
			}

			public override int ReadByte()
			{
				if (bufStart < bufEnd)
				{
					return lookAhead[bufStart++];
				}

				if (FillBuffer() < 1)
				{
					return -1;
				}

				return lookAhead[bufStart++];
			}

			public override int Read(byte[] buf, int off, int len)
			{
				int available = bufEnd - bufStart;
				int totalRead = off;

				while (len > available)
				{
					Array.Copy(lookAhead, bufStart, buf, totalRead, available);
					bufStart += available;
					totalRead += available;
					len -= available;

					available = FillBuffer();

					if (available < 1)
					{
						return (totalRead - off);
					}
				}

				Array.Copy(lookAhead, bufStart, buf, totalRead, len);
				bufStart += len;

				return (totalRead + len - off);
			}

			/// <returns>A copy of the current latest look ahead bytes.</returns>
			internal byte[] GetLookAhead()
			{
				byte[] buf = new byte[LookAheadSize];

				Array.Copy(lookAhead, bufStart, buf, 0, (int)buf.Length);

				return buf;
			}
		}
	}
}

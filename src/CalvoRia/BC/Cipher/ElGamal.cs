/*
 * Generates an ElGamal-style key pair from random pseudo-primes and keeps the result for later
 * retrieval. Generate calls GenerateKey, then packs the public values p, g and y into the first
 * row of a jagged array and the private x into the second row. GetGeneratedKey returns that array
 * until the next Generate call.
 */
using CalvoRia.BC.Cipher.Math;

namespace CalvoRia.BC.Cipher
{
    class ElGamal
    {

        /// <summary>
        /// Null until Generate has run; replaced on every call.
        /// </summary>
        private BigInteger[][] biGeneratedKey;

        public BigInteger[][] GetGeneratedKey()
        {
            return biGeneratedKey;
        }

        /// <summary>
        /// Returns the same array it stores: [0] holds {p, g, y} and [1] holds {x}, so result[1][0]
        /// is the private exponent.
        /// </summary>
        public BigInteger[][] Generate(int nBits)
        {
            EG_Secret_Key sk = GenerateKey(nBits);

            biGeneratedKey = new BigInteger[2][];
            biGeneratedKey[0] = new BigInteger[3];
            biGeneratedKey[0][0] = sk.p;
            biGeneratedKey[0][1] = sk.g;
            biGeneratedKey[0][2] = sk.y;

            biGeneratedKey[1] = new BigInteger[1];
            biGeneratedKey[1][0] = sk.x;
                       
            return biGeneratedKey;
        }

        /// <param name="nBits"> Bit Length of Key to generate </param>
        private EG_Secret_Key GenerateKey(int nBits)
        {
            BigInteger biP = new BigInteger();	 // nBits-bit prime
            BigInteger biLeastFactor;
            BigInteger biG;             		  // Generator
            BigInteger biX;	     		          // Private Key
            BigInteger biY;     		          // Public Key
            BigInteger biTest;

            EG_Secret_Key sk = new EG_Secret_Key ();

            biLeastFactor = new BigInteger();
            // A pseudo-prime of nBits - 1 bits, used only as the exponent in the test on g below;
            // p is drawn separately.
            biLeastFactor = BigInteger.genPseudoPrime(nBits - 1);
            biP = BigInteger.genPseudoPrime(nBits);       // nBits-bit prime

            BigInteger biMinus1, biTest2;

            do
            {

                biG = new BigInteger();
                biG = BigInteger.genRandom(nBits - 1);
                // A candidate g of nBits - 1 bits is redrawn while g squared, or g raised to the
                // smaller pseudo-prime, equals 1 mod p.
                biTest = biG.modPow(new BigInteger(2), biP);
                biTest2 = biG.modPow(biLeastFactor, biP);
            } while (biTest == 1 || biTest2 == 1);

            // Generate a random x such that x<(p-1) for private key
            do
            {
                biX = new BigInteger();
                // x may have up to nBits bits, so it can exceed p - 1; the loop redraws until x <
                // p - 1.
                biX = BigInteger.genRandom(nBits);
            } while (biX >= (biP - 1));

            // Compute y for public key = g^x mod p
            biY = biG.modPow(biX, biP);

            sk.p = biP;
            sk.g = biG;
            sk.x = biX;
            sk.y = biY;

            return sk;
        }                     // End GenerateKey

        private struct EG_Secret_Key
        {
            public BigInteger p;
            public BigInteger g;
            public BigInteger y;
            public BigInteger x;
        }
    }

}

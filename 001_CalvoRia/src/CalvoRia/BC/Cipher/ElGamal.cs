using System;
namespace CalvoRia.BC.Cipher
{
    /// <summary>
    /// ElGamal key generation
    /// </summary>

    class ElGamal
    {
        /// <summary>
        /// Holds one key: public p, g and y, and private x, with y = g^x mod p.
        /// </summary>
        private struct EG_Secret_Key
        {
            public Math.BigInteger p;
            public Math.BigInteger g;
            public Math.BigInteger y;
            public Math.BigInteger x;
        }

        /// <summary>
        /// Layout set by Generate: [0] = {p, g, y}, the public part, and [1] = {x}, the private
        /// part. Each call replaces the array, and it is null before the first call.
        /// </summary>
        private CalvoRia.BC.Cipher.Math.BigInteger [][] biGeneratedKey;
        public CalvoRia.BC.Cipher.Math.BigInteger[][] GetGeneratedKey()
        {
            return biGeneratedKey;
        }

        ///<summary>
        ///ElGamal key generation
        ///</summary>
        public CalvoRia.BC.Cipher.Math.BigInteger[][] Generate(int nBits)
        {
            ///// Create a new key
            EG_Secret_Key sk = GenerateKey(nBits);
                     
            ///// Create new Key array
            biGeneratedKey = new CalvoRia.BC.Cipher.Math.BigInteger[2][];
            
            ///// Create new element for public key
            biGeneratedKey[0] = new CalvoRia.BC.Cipher.Math.BigInteger[3];

            ///// Insert Public Key modulus (p) into the public keys array
            biGeneratedKey[0][0] = sk.p;

            ///// Insert Public Key generator (g) into the public keys array
            biGeneratedKey[0][1] = sk.g;
            
            ///// Insert Public Key value (y) into the public keys array
            biGeneratedKey[0][2] = sk.y;

            ///// Create elements for private key
            biGeneratedKey[1] = new CalvoRia.BC.Cipher.Math.BigInteger[1];

            ///// Insert Private Key (x) into the private key array
            biGeneratedKey[1][0] = sk.x;

            ///// Return generated array
            return biGeneratedKey;
        }

        ///<summary>
        ///ElGamal Creates a secret key 
        ///</summary>
        private EG_Secret_Key GenerateKey(int nBits)
        {

            Math.BigInteger q = new Math.BigInteger();
             
            EG_Secret_Key sk = new EG_Secret_Key();

            // q is generated separately from p with one bit fewer, and is used only as the
            // exponent in the generator test.
            q = Math.BigInteger.genPseudoPrime(nBits-1);

            Math.BigInteger p = Math.BigInteger.genPseudoPrime(nBits);


            // Candidates for g are drawn again until neither g^2 nor g^q equals 1 mod p.
            Math.BigInteger g, R1, R2;
            do
            {

                /* choose 1<=g<=p-1 */
                g = new Math.BigInteger();
                g = Math.BigInteger.genRandom(nBits-1);

                /* compute g^2 */
                R1 = g.modPow(new Math.BigInteger(2), p);

                /* compute g^q */
                R2 = g.modPow(q, p);


                /* test whether the generator g generates both squares and
                   non-safe subgroups of Zp
                 */
            } while (R1 == 1 || R2 == 1) ;

            Math.BigInteger x;

            // x is drawn again until it is below p - 1.
            do {
                x = new Math.BigInteger();
                x = Math.BigInteger.genRandom(nBits);
            } while (x >= p - 1);

            /* compute y = (g^x) mod p. */
		
            Math.BigInteger y = g.modPow(x, p);

            sk.p = p;
            sk.g = g;
            sk.x = x;
            sk.y = y;
            
            /* return the new El Gamal secret key*/
            return sk;
        }
    }
}

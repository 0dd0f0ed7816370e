/*
 * Parses encoded bytes into a public key ring bundle through the base constructor, adding nothing
 * further.
 */
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace CalvoRia.BC
{
    internal class PgpPublicKeyRingBundleX509 : PgpPublicKeyRingBundle
    {
        public PgpPublicKeyRingBundleX509(byte[] encoded)
            : base(encoded)
        {

        }
    }
}

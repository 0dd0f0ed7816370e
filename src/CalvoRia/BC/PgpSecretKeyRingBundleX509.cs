/*
 * Parses encoded bytes into a secret key ring bundle through the base constructor, adding nothing
 * further.
 */
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace CalvoRia.BC
{
    internal class PgpSecretKeyRingBundleX509 : PgpSecretKeyRingBundle
    {
        public PgpSecretKeyRingBundleX509(byte[] encoded)
            : base(encoded)
        {

        }
    }
}

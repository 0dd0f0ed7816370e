using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto.Parameters;

namespace CalvoRia.BC
{
    /// <summary>
    /// An EC private key for an ECDH encryption subkey. The key derivation hash and key wrap
    /// cipher that the caller names are set on the OpenPGP public key by Bouncy Castle itself,
    /// so only the private part is kept here.
    /// </summary>
    internal class ECDHPrivateKeyParameters : ECPrivateKeyParameters
    {
        public ECDHPrivateKeyParameters(string algorithm, Org.BouncyCastle.Math.BigInteger d, DerObjectIdentifier publicKeyParamSet,
            int hashAlgorithm, int symmetricKeyAlgorithm, byte[] fingerprint)
            : base(algorithm, d, publicKeyParamSet)
        {
        }
    }
}

namespace CalvoRia.BC
{
    /// <summary>Key flags subpacket (RFC 4880, 5.2.3.21), with the flag names KeyStore uses.</summary>
    internal class KeyFlags : Org.BouncyCastle.Bcpg.Sig.KeyFlags
    {
        public const int CERTIFY_OTHER = CertifyOther;
        public const int SIGN_DATA = SignData;
        public const int ENCRYPT_COMMS = EncryptComms;
        public const int ENCRYPT_STORAGE = EncryptStorage;

        public KeyFlags(bool isCritical, int flags) : base(isCritical, flags)
        {
        }
    }
}

namespace CalvoRia.Pgp
{
    /// <summary>Trust amounts of the trust signature subpacket (RFC 4880, 5.2.3.13).</summary>
    public static class TrustDepthType
    {
        /// <summary>Complete trust.</summary>
        public const int COMPLETE = 120;
    }
}

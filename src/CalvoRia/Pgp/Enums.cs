namespace CalvoRia.Pgp
{
    /// <summary>
    /// Hash algorithms, by name as PGPLib.ParseHashAlgorithm reads them (it gives the OpenPGP tag).
    /// SHA256 comes first: PGPLib's hash field starts at 0, the default hash.
    /// </summary>
    public enum HashAlgorithm { SHA256, SHA384, SHA512, SHA224, SHA1, MD5, RIPEMD160, MD2 }

    /// <summary>Symmetric ciphers; names as PGPLib.ParseSymmetricAlgorithm reads them, values the OpenPGP tags.</summary>
    public enum CypherAlgorithm { IDEA = 1, TRIPLE_DES = 2, CAST5 = 3, BLOWFISH = 4, SAFER = 5, DES = 6, AES_128 = 7, AES_192 = 8, AES_256 = 9, TWOFISH = 10 }

    /// <summary>Compression; names as PGPLib.ParseCompressionAlgorithm reads them, values the OpenPGP tags.</summary>
    public enum CompressionAlgorithm { UNCOMPRESSED = 0, ZIP = 1, ZLIB = 2, BZIP2 = 3 }

    /// <summary>Key pair kinds; names as KeyStore's RSA, ELGAMAL and EC constants.</summary>
    public enum KeyAlgorithm { RSA, ELGAMAL, EC }

    /// <summary>NIST curves for ECC key pairs.</summary>
    public enum EcCurve { P256, P384, P521 }

    /// <summary>Trust packet values: below 60 none, below 120 marginal, else complete.</summary>
    public enum TrustLevel { None = 0, Marginal = 60, COMPLETE = 120, Trusted = 255 }

    /// <summary>Literal data format of the content (binary first: the default).</summary>
    public enum ContentDataType { Binary, Text, Utf8 }
}

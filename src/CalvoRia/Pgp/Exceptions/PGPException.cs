using System;

namespace CalvoRia.Pgp.Exceptions
{
    /// <summary>Base of the library's exceptions: a Bouncy Castle PgpException, as BaseLib.newPGPException takes it.</summary>
    [Serializable]
    public class PGPException : Org.BouncyCastle.Bcpg.OpenPgp.PgpException
    {
        public PGPException(string message) : base(message) { }
        public PGPException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>The data is not an OpenPGP message.</summary>
    [Serializable]
    public class NonPGPDataException : PGPException
    {
        public NonPGPDataException(string message) : base(message) { }
        public NonPGPDataException(string message, Exception innerException) : base(message, innerException) { }
    }


    /// <summary>No suitable private key.</summary>
    [Serializable]
    public class WrongPrivateKeyException : PGPException
    {
        public WrongPrivateKeyException(string message) : base(message) { }
        public WrongPrivateKeyException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>No suitable public key.</summary>
    [Serializable]
    public class WrongPublicKeyException : PGPException
    {
        public WrongPublicKeyException(string message) : base(message) { }
    }

    /// <summary>The password does not open the private key or the data.</summary>
    [Serializable]
    public class WrongPasswordException : PGPException
    {
        public WrongPasswordException(string message) : base(message) { }
        public WrongPasswordException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>The key has expired.</summary>
    [Serializable]
    public class KeyIsExpiredException : PGPException
    {
        public KeyIsExpiredException(string message) : base(message) { }
    }

    /// <summary>The key is revoked.</summary>
    [Serializable]
    public class KeyIsRevokedException : PGPException
    {
        public KeyIsRevokedException(string message) : base(message) { }
    }



    /// <summary>The integrity check (MDC) of decrypted data failed.</summary>
    [Serializable]
    public class IntegrityCheckException : PGPException
    {
        public IntegrityCheckException(string message) : base(message) { }
    }

    /// <summary>The data is encrypted, where signed data was expected.</summary>
    [Serializable]
    public class FileIsEncryptedException : PGPException
    {
        public FileIsEncryptedException(string message) : base(message) { }
    }

    /// <summary>The data is password (PBE) encrypted, where key encrypted data was expected.</summary>
    [Serializable]
    public class FileIsPBEEncryptedException : PGPException
    {
        public FileIsPBEEncryptedException(string message) : base(message) { }
    }

}

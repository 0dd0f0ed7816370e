using System;

namespace pfPgpEncryptorObjects
{
    public enum pfPgpEncryptorOperationType
    {
        Encryption,
        Decryption
    }

    public enum pfPgpEncryptorObjectType
    {
        File,
        String
    }

    /// <summary>
    /// KeyStore: KeyPath is a key store file, opened with KeyStorePassword, and KeyStoreUserId names the key.
    /// KeyFile: KeyPath is the public key file to encrypt with, or the private key file to decrypt with.
    /// </summary>
    public enum pfPgpEncryptorKeyType
    {
        KeyStore,
        KeyFile
    }
}

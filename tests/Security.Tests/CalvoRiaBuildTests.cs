using System.IO;
using CalvoRia.Pgp;
using Xunit;

namespace Security.Tests
{
    public class CalvoRiaBuildTests
    {
        [Fact]
        public void KeyStoreRsaKey_EncryptsAndDecryptsAFileToTheSameBytesAfterReopening()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                string storeFile = Path.Combine(dir, "test.keystore");
                KeyStore store = new KeyStore(storeFile, "store secret");
                store.GenerateRsaKeyPair(1024, "tester <tester@example.com>", "key secret");
                byte[] data = new byte[3000];
                new System.Random(7).NextBytes(data);
                string plain = Path.Combine(dir, "data.bin"), encrypted = plain + ".pgp", decrypted = Path.Combine(dir, "back.bin");
                File.WriteAllBytes(plain, data);

                PGPLib pgp = new PGPLib();
                pgp.EncryptFile(plain, store, "tester <tester@example.com>", encrypted, true, true);
                pgp.DecryptFile(encrypted, new KeyStore(storeFile, "store secret"), "key secret", decrypted);

                Assert.NotEqual(data, File.ReadAllBytes(encrypted));
                Assert.Equal(data, File.ReadAllBytes(decrypted));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}

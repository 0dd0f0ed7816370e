using System;
using System.IO;
using System.Linq;
using PFPgpEncryptionObjects;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// PGPKeyManager as pfPgpKeyStoreManager's PFAppProcessor uses it, on key store files in a temp folder.
    /// </summary>
    public class KeyManagerTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "km_" + Guid.NewGuid().ToString("N"));
        private readonly string _storeFile;

        public KeyManagerTests()
        {
            Directory.CreateDirectory(_dir);
            _storeFile = Path.Combine(_dir, "test.keystore");
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private PGPKeyManager NewStoreWithKey(string userId)
        {
            PGPKeyManager km = new PGPKeyManager(_storeFile, "storepw");
            km.CreateKey(1024, userId, "RSA", "keypw", "ZLIB,ZIP", "SHA256,SHA1", "AES_256,CAST5", DateTime.Now.AddDays(30));
            km.SaveKeyStoreToDisk();
            return km;
        }

        [Fact]
        public void CreatedKey_IsFoundWithItsInformationAfterReopeningTheStore()
        {
            PGPKeyInformation created = NewStoreWithKey("alice@example.com").Keys.Single();

            PGPKeyManager reopened = new PGPKeyManager(_storeFile, "storepw");
            Assert.True(reopened.KeyExists("alice@example.com"));
            Assert.False(reopened.KeyExists("alice"));
            PGPKeyInformation ki = reopened.Keys.Single();
            Assert.Equal(created.KeyId, ki.KeyId);
            Assert.Equal("alice@example.com", ki.UserId);
            Assert.Equal("RSA", ki.Algorithm);
            Assert.Equal(1024, ki.KeySize);
            Assert.True(ki.HasPrivateKeyRing);
            Assert.InRange(ki.ValidDays, 29, 30);
            Assert.Equal(new[] { "ZLIB", "ZIP" }, ki.PreferredCompressions.Select(x => x.ToString()));
            Assert.Equal(new[] { "SHA256", "SHA1" }, ki.PreferredHashes.Select(x => x.ToString()));
            Assert.Equal(new[] { "AES_256", "CAST5" }, ki.PreferredCyphers.Select(x => x.ToString()));
        }

        [Fact]
        public void WrongStorePassword_Throws()
        {
            NewStoreWithKey("bob@example.com");
            Assert.ThrowsAny<Exception>(() => new PGPKeyManager(_storeFile, "wrong"));
        }

        [Fact]
        public void ExportedPublicKeyAndKeyRing_ImportIntoAnEmptyManager()
        {
            PGPKeyManager km = NewStoreWithKey("carol@example.com");
            long keyId = km.Keys.Single().KeyId;
            string pubFile = Path.Combine(_dir, "carol_public.asc");
            string ringFile = Path.Combine(_dir, "carol.gpg");
            km.ExportPublicKey(pubFile, "carol@example.com", true);
            km.ExportKeyRing(ringFile, "carol@example.com", false);

            PGPKeyInformation pub = new PGPKeyManager().ImportKey(pubFile).Single();
            Assert.Equal(keyId, pub.KeyId);
            Assert.False(pub.HasPrivateKeyRing);

            PGPKeyManager empty = new PGPKeyManager();
            PGPKeyInformation ring = empty.ImportKey(ringFile).Single();
            Assert.Equal(keyId, ring.KeyId);
            Assert.True(ring.HasPrivateKeyRing);
            Assert.True(empty.KeyExists("carol@example.com"));
        }

        [Fact]
        public void DeleteKey_ByUserIdAndByKeyId()
        {
            PGPKeyManager km = NewStoreWithKey("dave@example.com");
            km.CreateKey(1024, "erin@example.com", "RSA", "keypw", "ZIP", "SHA256", "AES_128");
            long erinId = km.Keys.Single(k => k.UserId == "erin@example.com").KeyId;

            Assert.False(km.DeleteKey("nobody@example.com"));
            Assert.True(km.DeleteKey("dave@example.com"));
            Assert.True(km.DeleteKey(erinId));
            Assert.Empty(km.Keys);
            km.SaveKeyStoreToDisk();
            Assert.Empty(new PGPKeyManager(_storeFile, "storepw").Keys);
        }
    }
}

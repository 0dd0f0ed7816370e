using System;
using System.IO;
using System.Text;
using CalvoRia.Pgp;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp.Extra;
using Xunit;

namespace Security.Tests
{
    /// <summary>One RSA 1024 key ring (30 days to expiry, chosen preferences), made once for the class.</summary>
    public class CalvoRiaKeyFixture
    {
        public const string User = "alice <alice@example.com>", Pass = "key secret";
        public readonly KeyStore Store = new InMemoryKeyStore();
        public readonly KeyPairInformation Key;
        public readonly string RingArmored;

        public CalvoRiaKeyFixture()
        {
            Key = Store.GenerateKeyPair(1024, User, KeyAlgorithm.RSA, Pass,
                new[] { CompressionAlgorithm.ZLIB, CompressionAlgorithm.ZIP },
                new[] { HashAlgorithm.SHA512, HashAlgorithm.SHA256 },
                new[] { CypherAlgorithm.AES_256, CypherAlgorithm.CAST5 }, DateTime.Now.AddDays(30.5));
            RingArmored = Store.ExportPrivateKeyAsString(User) + Store.ExportPublicKeyAsString(User);
        }

        /// <summary>A fresh in-memory store holding the shared key pair.</summary>
        public KeyStore NewStore()
        {
            KeyStore store = new InMemoryKeyStore();
            store.ImportKeyRing(new MemoryStream(Encoding.ASCII.GetBytes(RingArmored)));
            return store;
        }
    }

    public class CalvoRiaKeyTests : IClassFixture<CalvoRiaKeyFixture>, IDisposable
    {
        const string User = CalvoRiaKeyFixture.User, Pass = CalvoRiaKeyFixture.Pass;
        readonly CalvoRiaKeyFixture _keys;
        readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public CalvoRiaKeyTests(CalvoRiaKeyFixture keys)
        {
            _keys = keys;
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        static string EncryptTo(KeyStore store, string userId)
        {
            return new PGPLib().EncryptString("hello", store, userId);
        }

        [Fact]
        public void GeneratedRsaElGamalAndEccKeys_AreInTheStoreReopenedFromItsFile_AndAWrongStorePasswordFails()
        {
            string file = Path.Combine(_dir, "gen.keystore");
            KeyStore store = new KeyStore(file, "store secret");
            KeyPairInformation rsa = store.GenerateRsaKeyPair(1024, "rsa", "p1");
            store.GenerateElgamalKeyPair(512, "elg", "p2");
            store.GenerateEccKeyPair(EcCurve.P256, "ecc", "p3");
            // a key asked to expire in under a day is given one day, not none
            KeyPairInformation soon = store.GenerateKeyPair(1024, "soon", KeyAlgorithm.RSA, "p4", new[] { CompressionAlgorithm.ZIP },
                new[] { HashAlgorithm.SHA256 }, new[] { CypherAlgorithm.AES_256 }, DateTime.Now.AddHours(12));
            Assert.Equal(1, soon.ValidDays);

            KeyStore reopened = new KeyStore(file, "store secret");
            Assert.Equal(4, reopened.GetKeys().Length);
            // the information the generator returns lists the one encryption subkey once, as the reopened store does
            Assert.Single(rsa.PublicSubKeys);
            Assert.Single(reopened.GetKey("rsa").PublicSubKeys);
            Assert.Equal(KeyAlgorithm.RSA, reopened.GetKey("rsa").AlgorithmType);
            Assert.Equal(KeyAlgorithm.ELGAMAL, reopened.GetKey("elg").AlgorithmType);
            Assert.Equal(KeyAlgorithm.EC, reopened.GetKey("ecc").AlgorithmType);
            Assert.True(reopened.GetKey("elg").CheckPassword("p2"));
            Assert.True(reopened.GetKey("ecc").HasPrivateKey);
            Assert.Throws<WrongPasswordException>(() => new KeyStore(file, "wrong"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ExportedKeyFiles_ImportIntoAnotherStore(bool armored)
        {
            string pub = Path.Combine(_dir, "pub.key"), priv = Path.Combine(_dir, "priv.key"), ring = Path.Combine(_dir, "ring.key");
            _keys.Store.ExportPublicKey(pub, User, armored);
            _keys.Store.ExportPrivateKey(priv, User, armored);
            _keys.Store.ExportKeyRing(ring, User, armored);

            KeyStore pubOnly = new KeyStore();
            Assert.False(pubOnly.ImportPublicKey(pub).HasPrivateKey);
            Assert.Equal(_keys.Key.KeyId, pubOnly.GetKey(User).KeyId);

            KeyStore withPrivate = new KeyStore();
            Assert.True(withPrivate.ImportPrivateKey(priv, Pass).HasPrivateKey);
            Assert.Throws<WrongPasswordException>(() => new KeyStore().ImportPrivateKey(priv, "wrong"));

            KeyStore both = new KeyStore();
            Assert.Contains(both.ImportKeyRing(ring), k => k.KeyId == _keys.Key.KeyId && k.HasPrivateKey);
            Assert.True(both.ContainsPublicKey(User) && both.ContainsPrivateKey(User));
        }

        [Fact]
        public void KeysExportedAsStrings_ImportBack()
        {
            string pub = _keys.Store.ExportPublicKeyAsString(User), priv = _keys.Store.ExportPrivateKeyAsString(_keys.Key.KeyId);
            Assert.StartsWith("-----BEGIN PGP PUBLIC KEY BLOCK-----", pub);
            Assert.StartsWith("-----BEGIN PGP PRIVATE KEY BLOCK-----", priv);

            KeyStore store = new KeyStore();
            store.ImportPublicKey(new MemoryStream(Encoding.ASCII.GetBytes(pub)));
            Assert.True(store.ImportPrivateKey(new MemoryStream(Encoding.ASCII.GetBytes(priv)), Pass).CheckPassword(Pass));
            Assert.Single(store.GetKeys());
        }

        [Fact]
        public void PGPKeyPair_ReadsAKeyFile_AndReportsItsProperties()
        {
            string file = Path.Combine(_dir, "ring.asc");
            File.WriteAllText(file, _keys.RingArmored);
            PGPKeyPair key = new PGPKeyPair(file);

            Assert.Equal(User, key.UserId);
            Assert.Equal(_keys.Key.KeyId, key.KeyId);
            Assert.Equal(_keys.Key.KeyIdHex, key.KeyIdHex);
            Assert.Equal(KeyAlgorithm.RSA, key.AlgorithmType);
            Assert.Equal(1024, key.KeySize);
            Assert.True(key.HasPrivateKey && key.CheckPassword(Pass) && !key.CheckPassword("wrong"));
            Assert.InRange(key.CreationTime, DateTime.Now.AddHours(-1), DateTime.Now.AddMinutes(1));
            Assert.Equal(30, key.ValidDays);
            Assert.InRange(key.ExpirationTime, DateTime.Now.AddDays(29.9), DateTime.Now.AddDays(30.1));
            Assert.False(key.IsExpired);
            Assert.Equal(new[] { CompressionAlgorithm.ZLIB, CompressionAlgorithm.ZIP }, key.PreferredCompressions);
            Assert.Equal(new[] { HashAlgorithm.SHA512, HashAlgorithm.SHA256 }, key.PreferredHashes);
            Assert.Equal(new[] { CypherAlgorithm.AES_256, CypherAlgorithm.CAST5 }, key.PreferredCyphers);

            string pub = Path.Combine(_dir, "pub.asc"), otherPriv = Path.Combine(_dir, "other.asc");
            key.ExportPublicKey(pub, true);
            Assert.Equal(key.KeyId, new PGPKeyPair(pub, file).KeyId);
            PGPKeyPair.GenerateEccKeyPair(EcCurve.P256, "other", "p").ExportPrivateKey(otherPriv, true);
            Assert.Throws<WrongPrivateKeyException>(() => new PGPKeyPair(pub, otherPriv));
        }

        [Fact]
        public void DeletingKeyPairPublicAndPrivateKeys_RemovesWhatWasAsked()
        {
            KeyStore store = _keys.NewStore(), byId = _keys.NewStore();
            Assert.True(store.DeletePrivateKey(User) && byId.DeletePrivateKey(_keys.Key.KeyId));
            Assert.True(store.ContainsPublicKey(User) && !store.ContainsPrivateKey(User) && !byId.ContainsPrivateKey(User));
            Assert.False(store.GetKey(User).HasPrivateKey || byId.GetKey(User).HasPrivateKey);

            store = _keys.NewStore();
            Assert.True(store.DeletePublicKey(_keys.Key.KeyId));
            Assert.False(store.ContainsPublicKey(_keys.Key.KeyId));

            store = _keys.NewStore();
            Assert.True(store.DeleteKeyPair(User));
            Assert.False(store.ContainsKey(User));
            Assert.Empty(store.GetKeys());
        }

        [Fact]
        public void ChangedPrivateKeyPassword_KeepsTheKey_NewPasswordWorksAndTheOldDoesNot()
        {
            KeyStore store = _keys.NewStore();
            Assert.True(store.ChangePrivateKeyPassword(User, Pass, "new secret"));

            KeyPairInformation key = Assert.Single(store.GetKeys());
            Assert.True(key.HasPrivateKey && key.CheckPassword("new secret") && !key.CheckPassword(Pass));
            string decrypted = new PGPLib().DecryptString(EncryptTo(store, User), store, "new secret");
            Assert.Equal("hello", decrypted);
            Assert.Throws<WrongPasswordException>(() => store.ChangePrivateKeyPassword(_keys.Key.KeyId, Pass, "x"));
        }

        [Fact]
        public void UserIds_AreChangedAndDeleted()
        {
            KeyStore store = _keys.NewStore();
            long id = _keys.Key.KeyId;
            Assert.True(store.ChangeUserId(id, Pass, User, "bob"));
            Assert.Equal(new[] { "bob" }, store.GetKey(id).UserIds);
            Assert.True(store.ContainsKey("bob") && !store.ContainsKey(User));
            Assert.Equal(id, store.GetKey("bob").KeyId);
            Assert.Null(store.GetKey(User));
            Assert.Throws<PGPException>(() => store.ChangeUserId(id, "wrong", "bob", "eve"));

            Assert.True(store.DeleteUserId(id, "bob"));
            Assert.Empty(store.GetKey(id).UserIds);
            Assert.False(store.DeleteUserId(id, "bob"));
        }

        [Fact]
        public void TrustSetOnAPublicKey_IsReportedAndKept()
        {
            KeyStore store = new KeyStore(Path.Combine(_dir, "trust.keystore"), "s");
            store.ImportPublicKey(new MemoryStream(Encoding.ASCII.GetBytes(_keys.Store.ExportPublicKeyAsString(User))));
            Assert.False(store.IsTrusted(User));
            Assert.Equal(TrustLevel.None, store.GetKey(User).Trust);

            store.SetTrust(User, TrustLevel.Marginal);
            Assert.Equal(TrustLevel.Marginal, store.GetKey(User).Trust);
            store.SetTrust(_keys.Key.KeyId, TrustLevel.Trusted);
            Assert.True(store.IsTrusted(User));
            Assert.Equal(TrustLevel.Trusted, new KeyStore(store.FileName, "s").GetKey(User).Trust);

            // made a trusted introducer through a partial user id, the key gains no user id of that text
            KeyStore signer = _keys.NewStore();
            signer.SignPublicKeyAsTrustedIntroducer("alice", _keys.Key.KeyId, Pass);
            Assert.Equal(new[] { User }, signer.GetKey(_keys.Key.KeyId).UserIds);
        }
    }
}

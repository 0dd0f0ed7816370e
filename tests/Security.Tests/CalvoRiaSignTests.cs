/*
 * Exercises the PGP library's signing, verifying, inspecting and revocation calls against keys
 * generated while the tests run. An xUnit class fixture generates one RSA key pair into an
 * in-memory key store. It exports both halves as files into a temporary directory and shares the
 * store, the key id and the two paths with every signing test; disposing the fixture deletes the
 * directory. Each success is paired with the failure it must produce: verifying with an empty
 * store, with altered text or data, or signing with a wrong password. The revocation tests build
 * their own stores, so revoking a key never touches the shared one.
 */
using System;
using System.IO;
using System.Linq;
using CalvoRia.Pgp;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Pgp.Inspect;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Xunit;

namespace Security.Tests
{
    // One RSA 1024 key pair, made once, for the signing and inspecting jobs.
    public class CalvoRiaSignFixture : IDisposable
    {
        /// <summary>
        /// User names the key both when it is generated and when it is exported, and Password
        /// unlocks its private half; a different password is expected to throw
        /// WrongPasswordException.
        /// </summary>
        public const string User = "signer <signer@example.com>", Password = "key secret";
        /// <summary>
        /// A random name under the temp path keeps separate runs apart; the constructor creates the
        /// directory.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly KeyStore Store = new KeyStore();
        /// <summary>
        /// Id of the generated master key, which the inspection tests expect to find listed as both
        /// the encryption key and the signing key.
        /// </summary>
        public readonly long KeyId;
        public readonly string PublicKeyFile, PrivateKeyFile;

        public CalvoRiaSignFixture()
        {
            Directory.CreateDirectory(Dir);
            // IClassFixture builds this once for the whole test class, so the key pair is
            // generated only once.
            KeyId = Store.GenerateRsaKeyPair(1024, User, Password).KeyId;
            PublicKeyFile = Path.Combine(Dir, "pub.asc");
            PrivateKeyFile = Path.Combine(Dir, "sec.asc");
            // The exported files let tests sign and verify from key files as well as from the
            // store.
            Store.ExportPublicKey(PublicKeyFile, User, true);
            Store.ExportPrivateKey(PrivateKeyFile, User, true);
        }

        /// <summary>
        /// Returns a path inside the fixture directory and, when text is given, writes that text
        /// there, replacing any earlier file. Tests in the class share the directory, so a name
        /// used in two tests refers to the same file.
        /// </summary>
        public string PathOf(string name, string text = null)
        {
            string path = Path.Combine(Dir, name);
            if (text != null) File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Deletes the directory recursively, along with every file the tests wrote into it.
        /// </summary>
        public void Dispose() { Directory.Delete(Dir, true); }
    }

    public class CalvoRiaSignTests : IClassFixture<CalvoRiaSignFixture>
    {
        private readonly CalvoRiaSignFixture _f;
        /// <summary>
        /// xUnit builds a new test class instance for each test, so every test gets its own PGPLib
        /// and the Compression change in one test does not reach the others.
        /// </summary>
        private readonly PGPLib _pgp = new PGPLib();
        /// <summary>
        /// The CRLF inside the text means the equality checks below also cover line endings after a
        /// sign and verify round trip.
        /// </summary>
        private const string Text = "pay Bob 10 coins\r\nthen stop";

        public CalvoRiaSignTests(CalvoRiaSignFixture f) { _f = f; }

        [Fact]
        public void SignString_AndV3_VerifyWithTheSignersKeyOnly_WrongPasswordThrows()
        {
            // The same checks run on a normal signature and on a V3 signature.
            foreach (string signed in new[] {
                _pgp.SignString(Text, _f.Store, CalvoRiaSignFixture.User, CalvoRiaSignFixture.Password),
                _pgp.SignStringV3(Text, _f.Store, CalvoRiaSignFixture.User, CalvoRiaSignFixture.Password) })
            {
                string plain;
                Assert.True(_pgp.VerifyString(signed, _f.Store, out plain));
                Assert.Equal(Text, plain);
                // The exported public key file verifies the same message that the store does.
                Assert.True(_pgp.VerifyString(signed, _f.PublicKeyFile, out plain));
                // An empty store holds no key for the signer, so verification returns false
                // instead of throwing.
                Assert.False(_pgp.VerifyString(signed, new KeyStore(), out plain));
            }
            Assert.Throws<WrongPasswordException>(() => _pgp.SignString(Text, _f.Store, CalvoRiaSignFixture.User, "wrong"));

            // text whose UTF-8 bytes outnumber its characters
            string back;
            // Signing and verifying through the store and then comparing the returned text shows
            // that the non-ASCII characters survive both directions.
            Assert.True(_pgp.VerifyString(_pgp.SignString("pay Zoë 10 €", _f.Store, CalvoRiaSignFixture.User, CalvoRiaSignFixture.Password), _f.Store, out back));
            Assert.Equal("pay Zoë 10 €", back);
        }

        [Fact]
        public void SignFile_AndV3_VerifyFile_GivesBackTheFile()
        {
            // Both rounds write to the same signed path and the same output path, so the second
            // round overwrites the first.
            string data = _f.PathOf("data.txt", Text), signed = _f.PathOf("data.txt.pgp"), back = _f.PathOf("back.txt");
            _pgp.SignFile(data, _f.Store, CalvoRiaSignFixture.User, CalvoRiaSignFixture.Password, signed, false);
            Assert.True(_pgp.VerifyFile(signed, _f.Store, back));
            Assert.Equal(Text, File.ReadAllText(back));
            // The second round uses only key files: the private key file to sign and the public
            // key file to verify.
            _pgp.SignFileV3(data, _f.PrivateKeyFile, CalvoRiaSignFixture.Password, signed, true);
            Assert.True(_pgp.VerifyFile(signed, _f.PublicKeyFile, back));
            Assert.Equal(Text, File.ReadAllText(back));
        }

        [Fact]
        public void ClearSignString_AndV3_Verify_AlteredTextFails()
        {
            foreach (string signed in new[] {
                _pgp.ClearSignString(Text, _f.Store, CalvoRiaSignFixture.User, CalvoRiaSignFixture.Password, HashAlgorithm.SHA256),
                _pgp.ClearSignStringV3(Text, _f.Store, CalvoRiaSignFixture.User, CalvoRiaSignFixture.Password, HashAlgorithm.SHA1) })
            {
                string plain;
                // Both results are clear-signed, so the text stays readable below the armor
                // header.
                Assert.Contains("-----BEGIN PGP SIGNED MESSAGE-----", signed);
                Assert.True(_pgp.VerifyString(signed, _f.Store, out plain));
                Assert.Equal(Text, plain);
                // Changing the amount in the readable text must break the signature.
                Assert.False(_pgp.VerifyString(signed.Replace("pay Bob 10", "pay Bob 99"), _f.Store, out plain));
            }
        }

        [Fact]
        public void DetachedSign_StringAndFile_Verify_AlteredDataFails()
        {
            // A detached signature holds no data, so the text is passed again on every verify.
            string sig = _pgp.DetachedSignString(Text, _f.Store, CalvoRiaSignFixture.User, CalvoRiaSignFixture.Password);
            Assert.True(_pgp.DetachedVerifyString(Text, sig, _f.Store));
            // One appended character is enough to make verification fail.
            Assert.False(_pgp.DetachedVerifyString(Text + ".", sig, _f.Store));
            Assert.False(_pgp.DetachedVerifyString(Text, sig, new KeyStore()));

            string data = _f.PathOf("d.txt", Text), sigFile = _f.PathOf("d.txt.sig");
            // The file signature is made from the private key file instead of the store.
            _pgp.DetachedSignFile(data, _f.PrivateKeyFile, CalvoRiaSignFixture.Password, sigFile, true);
            Assert.True(_pgp.DetachedVerifyFile(data, sigFile, _f.PublicKeyFile));
            // After the data file is changed, the check uses the store instead of the key file,
            // and it must fail.
            File.AppendAllText(data, "!");
            Assert.False(_pgp.DetachedVerifyFile(data, sigFile, _f.Store));
        }

        [Fact]
        public void Inspect_TellsPublicKeyPbeAndSignedOnlyApart_AndListsKeyIds()
        {
            // Four messages come from the same input: encrypted to the public key, encrypted with
            // a passphrase, signed only, and signed then encrypted.
            string data = _f.PathOf("i.txt", Text), pk = _f.PathOf("i.pk.pgp"), pbe = _f.PathOf("i.pbe.pgp"), signed = _f.PathOf("i.sig.pgp"), both = _f.PathOf("i.se.pgp");
            _pgp.EncryptFile(data, _f.Store, CalvoRiaSignFixture.User, pk, true, true);
            _pgp.EncryptFilePBE(data, "pass phrase", pbe, false);
            _pgp.SignFile(data, _f.Store, CalvoRiaSignFixture.User, CalvoRiaSignFixture.Password, signed, true);
            _pgp.SignAndEncryptFile(data, _f.Store, CalvoRiaSignFixture.User, CalvoRiaSignFixture.Password, CalvoRiaSignFixture.User, both, false, true);
            PGPInspectLib inspect = new PGPInspectLib();

            // Each expected boolean lines up with the file at the same position, so each of the
            // three files answers yes to exactly one of the three questions.
            Assert.Equal(new[] { true, false, false }, new[] { pk, pbe, signed }.Select(p => inspect.IsPublicKeyEncrypted(new FileInfo(p))));
            Assert.Equal(new[] { false, true, false }, new[] { pk, pbe, signed }.Select(p => inspect.IsPBEEncrypted(new FileInfo(p))));
            // The signed-and-encrypted file does not count as signed only.
            Assert.Equal(new[] { false, false, true, false }, new[] { pk, pbe, signed, both }.Select(p => inspect.IsSignedOnly(new FileInfo(p))));

            // The RSA master key is the first key fit for encryption, so the message is encrypted to it.
            Assert.Equal(new[] { _f.KeyId }, inspect.ListEncryptionKeyIds(new FileInfo(pk)));
            // A signed-only file shows its signer without any key being supplied.
            Assert.Equal(new[] { _f.KeyId }, inspect.ListSigningKeyIds(new FileInfo(signed)));
            // Here the signature sits inside the encryption, so the private key file and its
            // password are passed to reach it.
            Assert.Equal(new[] { _f.KeyId }, inspect.ListSigningKeyIds(new FileInfo(both), new FileInfo(_f.PrivateKeyFile), CalvoRiaSignFixture.Password));
            // signed and encrypted with no compression layer, the signer is listed too
            _pgp.Compression = CompressionAlgorithm.UNCOMPRESSED;
            // This overwrites the earlier signed-and-encrypted file, so the check below reads the
            // uncompressed message.
            _pgp.SignAndEncryptFile(data, _f.Store, CalvoRiaSignFixture.User, CalvoRiaSignFixture.Password, CalvoRiaSignFixture.User, both, false, true);
            Assert.Equal(new[] { _f.KeyId }, inspect.ListSigningKeyIds(new FileInfo(both), new FileInfo(_f.PrivateKeyFile), CalvoRiaSignFixture.Password));
        }

        [Fact]
        public void Inspect_ListOpenPgpFile_ListsTheFilesInEncryptedAndSignedMessages()
        {
            // Two input files go into one encrypted message, while the V3 signed message holds
            // only the first.
            string a = _f.PathOf("a.txt", "aaa"), b = _f.PathOf("b.txt", "bbbb"), archive = _f.PathOf("ab.pgp"), signed = _f.PathOf("a.v3.pgp");
            // The time has no fraction of a second; OpenPGP literal data stores times in whole
            // seconds, so this value can come back equal.
            DateTime aTime = new DateTime(2020, 1, 2, 3, 4, 6);
            File.SetLastWriteTime(a, aTime);
            // Both files are encrypted into a single message for the one recipient.
            _pgp.EncryptFiles(new[] { a, b }, _f.Store, new[] { CalvoRiaSignFixture.User }, archive, false, true);
            _pgp.SignAndEncryptFileV3(a, _f.Store, CalvoRiaSignFixture.User, CalvoRiaSignFixture.Password, CalvoRiaSignFixture.User, signed, true);
            PGPInspectLib inspect = new PGPInspectLib();

            // Listing the contents of the message means decrypting it, so the private key file and
            // its password are passed.
            ContentItem[] items = inspect.ListOpenPgpFile(archive, _f.PrivateKeyFile, CalvoRiaSignFixture.Password);
            // The names are sorted before the comparison, so the order of items inside the message
            // does not matter.
            Assert.Equal(new[] { "a.txt", "b.txt" }, items.Select(i => i.FileName).OrderBy(n => n));
            Assert.Equal(aTime, items.Single(i => i.FileName == "a.txt").ModificationTime);
            Assert.All(items, i => Assert.False(i.IsDirectory));

            // Single fails unless exactly one item is listed.
            Assert.Equal("a.txt", inspect.ListOpenPgpFile(signed, _f.PrivateKeyFile, CalvoRiaSignFixture.Password).Single().FileName);
        }
    }
}

namespace Security.Tests
{
    // Each revocation test makes the keys it revokes.
    public class CalvoRiaRevocationTests
    {
        /// <summary>
        /// Every key these tests generate uses this password.
        /// </summary>
        private const string Password = "key secret";
        private readonly RevocationLib _rev = new RevocationLib();

        /// <summary>
        /// Generates a 1024-bit RSA pair in the given store and returns its key id; each test
        /// passes a fresh store.
        /// </summary>
        private static long NewKey(KeyStore store, string userId)
        {
            return store.GenerateRsaKeyPair(1024, userId, Password).KeyId;
        }

        [Fact]
        public void RevocationCertificate_TextAndFile_AppliedRevokeTheKey()
        {
            // The directory is created here and removed in the finally block, even when an assert
            // fails.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                KeyStore store = new KeyStore();
                long id = NewKey(store, "old <old@example.com>");
                string pubFile = Path.Combine(dir, "pub.asc"), certFile = Path.Combine(dir, "rev.asc");
                store.ExportPublicKey(pubFile, id, true);

                // Creating the certificate does not revoke the key by itself, as the next assert
                // checks; only applying the certificate does.
                string cert = _rev.CreateRevocationCertificateText(store, id, Password, RevocationLib.REASON_KEY_SUPERSEDED, "new key");
                Assert.False(store.GetKey(id).Revoked);
                _rev.RevokeKeyWithRevocationCertificateText(store, cert);
                Assert.True(store.GetKey(id).Revoked);

                // A second certificate for the same key, this time found by user id, is written to
                // a file and applied to the exported public key file, not to the store.
                _rev.CreateRevocationCertificateInFile(store, "old <old@example.com>", Password, RevocationLib.REASON_KEY_COMPROMISED, "lost", certFile);
                _rev.RevokeKeyWithRevocationCertificateFile(pubFile, certFile);
                // Importing the file into a new store shows that the revocation was written into
                // the file itself.
                KeyStore other = new KeyStore();
                Assert.True(other.ImportPublicKey(pubFile).Revoked);
                Assert.True(other.GetKey(id).Revoked);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void RevokeUserIdSignature_ThenRevokeKey_RevokeDirectly()
        {
            KeyStore store = new KeyStore();
            const string userId = "gone <gone@example.com>";
            long id = NewKey(store, userId);

            // Revoking the user id signature adds a certification revocation to that id but leaves
            // the key itself unrevoked, as the next two asserts check.
            _rev.RevokeUserIdSignature(store, id, userId, Password, RevocationLib.REASON_USER_NO_LONGER_USED, "left");
            PgpPublicKey master = store.GetKey(id).PublicRing.GetPublicKey();
            Assert.Contains(master.GetSignaturesForId(userId).Cast<PgpSignature>(), s => s.SignatureType == PgpSignature.CertificationRevocation);
            Assert.False(store.GetKey(id).Revoked);

            // This direct revocation needs only the key's own password.
            _rev.RevokeKey(store, id, Password, RevocationLib.REASON_KEY_NO_LONGER_USED, "done");
            Assert.True(store.GetKey(id).Revoked);
            // Encrypting to the revoked public key must throw KeyIsRevokedException.
            Assert.Throws<KeyIsRevokedException>(() => new PGPLib().EncryptString("hi", new MemoryStream(store.GetPublicKeyWithKeyId(id))));
        }

        [Fact]
        public void DesignatedRevoker_RevokesTheKeyOnlyOnceAssigned()
        {
            KeyStore store = new KeyStore();
            long id = NewKey(store, "owner <owner@example.com>"), revoker = NewKey(store, "revoker <revoker@example.com>");

            // Before any assignment, revoking with the other key throws a PgpException or a
            // subtype of it.
            Assert.ThrowsAny<PgpException>(() => _rev.RevokeKeyWithDesignatedRevoker(store, id, revoker, Password, RevocationLib.REASON_KEY_COMPROMISED, "stolen"));
            // Assigning the revoker does not revoke anything yet.
            _rev.AssignDesignatedRevoker(store, id, Password, revoker);
            Assert.False(store.GetKey(id).Revoked);
            // This time both keys are named by user id instead of by key id.
            _rev.RevokeKeyWithDesignatedRevoker(store, "owner <owner@example.com>", "revoker <revoker@example.com>", Password, RevocationLib.REASON_KEY_COMPROMISED, "stolen");

            Assert.True(store.GetKey(id).Revoked);
            // Only the owner's key is revoked; the revoker's key stays valid.
            Assert.False(store.GetKey(revoker).Revoked);
        }
    }
}

using System;
using System.IO;
using System.Text;
using CalvoRia.Pgp;
using CalvoRia.Pgp.Exceptions;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Xunit;

namespace Security.Tests
{
    public class CalvoRiaCryptTests : IDisposable
    {
        const string Alice = "alice <alice@example.com>", Bob = "bob <bob@example.com>";
        // Alice and Bob in one store; Eve alone in another (the "wrong key"). RSA 1024, made once.
        static readonly KeyStore Store = NewStore(Alice, Bob), EveStore = NewStore("eve <eve@example.com>");
        readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly PGPLib _pgp = new PGPLib();

        static KeyStore NewStore(params string[] userIds)
        {
            KeyStore store = new KeyStore();
            foreach (string userId in userIds) store.GenerateRsaKeyPair(1024, userId, userId + " pw");
            return store;
        }

        public CalvoRiaCryptTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { Directory.Delete(_dir, true); }

        string WriteFile(string name, string text)
        {
            string path = Path.Combine(_dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void EncryptDecrypt_FileStreamAndString_ToOneAndSeveralRecipients_ArmoredAndBinary()
        {
            // file, binary, to Alice and Bob: each of them decrypts it with only their own private key
            string plain = WriteFile("data.txt", "file contents"), enc = plain + ".pgp";
            _pgp.EncryptFile(plain, Store, new[] { Alice, Bob }, enc, false, true);
            Assert.NotEqual('-', (char)File.ReadAllBytes(enc)[0]);
            foreach (string who in new[] { Alice, Bob })
            {
                string keyFile = Path.Combine(_dir, "key.asc"), back = Path.Combine(_dir, "back.txt");
                Store.ExportPrivateKey(keyFile, who, true);
                _pgp.DecryptFile(enc, keyFile, who + " pw", back);
                Assert.Equal("file contents", File.ReadAllText(back));
            }

            // stream, armored, to Bob
            MemoryStream encStream = new MemoryStream(), backStream = new MemoryStream();
            _pgp.EncryptStream(new MemoryStream(Encoding.UTF8.GetBytes("stream contents")), Store, Bob, encStream, true);
            Assert.StartsWith("-----BEGIN PGP MESSAGE-----", Encoding.ASCII.GetString(encStream.ToArray()));
            _pgp.DecryptStream(new MemoryStream(encStream.ToArray()), Store, Bob + " pw", backStream);
            Assert.Equal("stream contents", Encoding.UTF8.GetString(backStream.ToArray()));

            // string to an armored public key, back with the armored private key
            string encString = _pgp.EncryptString("string contents", Store.ExportPublicKeyAsString(Alice));
            Assert.Equal("string contents", _pgp.DecryptString(encString, Store.ExportPrivateKeyAsString(Alice), Alice + " pw"));
        }

        [Fact]
        public void Decrypt_WithWrongKey_WrongPassword_OrPlainText_ThrowsItsException()
        {
            string encString = _pgp.EncryptString("secret", Store, Alice);
            Assert.Throws<WrongPrivateKeyException>(() => _pgp.DecryptString(encString, EveStore, "eve <eve@example.com> pw"));
            Assert.Throws<WrongPasswordException>(() => _pgp.DecryptString(encString, Store, "not the password"));
            Assert.Throws<NonPGPDataException>(() => _pgp.DecryptString("just plain text", Store, Alice + " pw"));

            // a missing input file leaves a file already at the output path as it was
            string keyFile = Path.Combine(_dir, "key.asc"), kept = WriteFile("kept.txt", "kept");
            Store.ExportPrivateKey(keyFile, Alice, true);
            Assert.Throws<FileNotFoundException>(() => _pgp.DecryptFile(Path.Combine(_dir, "missing.pgp"), keyFile, Alice + " pw", kept));
            Assert.Equal("kept", File.ReadAllText(kept));
        }

        [Fact]
        public void EncryptFilesAndFolder_DecryptTo_GivesBackNamesAndContents()
        {
            string a = WriteFile("in/a.txt", "first"), b = WriteFile("in/b.txt", "second");
            string enc = Path.Combine(_dir, "files.pgp"), outFiles = Path.Combine(_dir, "outFiles");
            _pgp.EncryptFiles(new[] { a, b }, Store, new[] { Alice }, enc, true, true);
            _pgp.DecryptTo(enc, Store, Alice + " pw", outFiles);
            Assert.Equal("first", File.ReadAllText(Path.Combine(outFiles, "a.txt")));
            Assert.Equal("second", File.ReadAllText(Path.Combine(outFiles, "b.txt")));

            WriteFile("folder/sub/c.txt", "third");
            string keyFile = Path.Combine(_dir, "alice.asc"), encFolder = Path.Combine(_dir, "folder.pgp"), outFolder = Path.Combine(_dir, "outFolder");
            Store.ExportPublicKey(keyFile, Alice, true);
            _pgp.EncryptFolder(Path.Combine(_dir, "folder"), keyFile, encFolder, false, true);
            _pgp.DecryptTo(encFolder, Store, Alice + " pw", outFolder);
            Assert.Equal("third", File.ReadAllText(Path.Combine(outFolder, "folder", "sub", "c.txt")));
        }

        [Fact]
        public void PasswordBasedEncryption_FileStringAndStream_DecryptWithThePassword()
        {
            string plain = WriteFile("pbe.txt", "pbe file"), enc = plain + ".pgp", back = Path.Combine(_dir, "pbe.out");
            _pgp.EncryptFilePBE(plain, "pass word", enc, true, true);
            _pgp.DecryptFilePBE(enc, "pass word", back);
            Assert.Equal("pbe file", File.ReadAllText(back));
            // asked for an integrity check, the file holds an integrity-protected (MDC) packet
            using (Stream encIn = PgpUtilities.GetDecoderStream(File.OpenRead(enc)))
            {
                Assert.True(((PgpPbeEncryptedData)((PgpEncryptedDataList)new PgpObjectFactory(encIn).NextPgpObject())[0]).IsIntegrityProtected());
            }
            Assert.Throws<WrongPasswordException>(() => _pgp.DecryptFilePBE(enc, "other word", back));

            Assert.Equal("pbe string", _pgp.DecryptStringPBE(_pgp.EncryptStringPBE("pbe string", "pass word"), "pass word"));

            // a folder is packed into a temp tar, which is removed once encrypted
            WriteFile("pbefolder/d.txt", "fourth");
            _pgp.EncryptFolderPBE(new FileInfo(Path.Combine(_dir, "pbefolder")), "pass word", new FileInfo(Path.Combine(_dir, "pbefolder.pgp")), false, true);
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "pbefolder.tar")));

            // to a public key and a password: either one opens it
            MemoryStream encStream = new MemoryStream(), backStream = new MemoryStream();
            _pgp.EncryptStreamPBE(new MemoryStream(Encoding.UTF8.GetBytes("pbe stream")), Store.ExportPublicKeyStream(Bob), "pass word", encStream, false, true);
            _pgp.DecryptStreamPBE(new MemoryStream(encStream.ToArray()), "pass word", backStream);
            Assert.Equal("pbe stream", Encoding.UTF8.GetString(backStream.ToArray()));
            backStream = new MemoryStream();
            _pgp.DecryptStream(new MemoryStream(encStream.ToArray()), Store, Bob + " pw", backStream);
            Assert.Equal("pbe stream", Encoding.UTF8.GetString(backStream.ToArray()));
        }

        [Fact]
        public void SignAndEncrypt_DecryptAndVerify_ReportsContentsAndSignature()
        {
            string enc = _pgp.SignAndEncryptString("signed secret", Store, Alice, Alice + " pw", Bob);
            string plain;
            Assert.True(_pgp.DecryptAndVerifyString(enc, Store, Bob + " pw", out plain));
            Assert.Equal("signed secret", plain);

            // a file, with a version 3 signature
            string file = WriteFile("signed.txt", "signed file"), encFile = file + ".pgp", back = Path.Combine(_dir, "signed.out");
            _pgp.SignAndEncryptFileV3(file, Store, Alice, Alice + " pw", Bob, encFile, true);
            Assert.True(_pgp.DecryptAndVerifyFile(encFile, Store, Bob + " pw", back));
            Assert.Equal("signed file", File.ReadAllText(back));

            // the reader's store lacks the signer's key: contents come back, the signature is not confirmed
            string encToEve = _pgp.SignAndEncryptString("signed secret", Store.ExportPrivateKeyAsString(Alice), Alice + " pw", EveStore.ExportPublicKeyAsString("eve <eve@example.com>"));
            Assert.False(_pgp.DecryptAndVerifyString(encToEve, EveStore, "eve <eve@example.com> pw", out plain));
            Assert.Equal("signed secret", plain);
        }
    }
}

/*
 * Drives the batch encryptor executable end to end. Each test writes an XML request file, starts
 * the executable with that file's path as its argument, and then checks the exit code and the
 * files it wrote. A fresh temp directory per test instance holds the key store, the key files, the
 * requests and the data. The first test encrypts and decrypts with exported key files and then
 * with a password-protected key store. The second checks that bad requests or arguments end with
 * exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using CalvoRia.Pgp;
using pfPgpEncryptorObjects;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Runs pfPgpEncryptorBatch.exe under Mono, as its start command does, on request files the test writes.
    /// </summary>
    public class EncryptorBatchTests : IDisposable
    {
        private const string UserId = "batch <batch@example.com>";
        /// <summary>
        /// xUnit creates one instance per test and calls Dispose after it, so every test gets its
        /// own directory, which is deleted at the end.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public EncryptorBatchTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private static int RunBatch(params string[] args)
        {
            // The executable is expected next to the test assembly.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pfPgpEncryptorBatch.exe");
            // Quotes keep the executable path as one argument even if it contains spaces; the
            // request arguments are joined unquoted.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args));
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            // MONO_IOMAP=all makes mono resolve file paths without regard to case or slash
            // direction.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi))
            {
                // A blank line goes to standard input first. Standard output is read to the end
                // before WaitForExit, because a full redirected pipe could stop the process from
                // finishing.
                p.StandardInput.WriteLine();
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Writes a request that uses the shared user id, the store and key passwords, ASCII armor,
        /// an integrity check and AES_256, and returns the request file's path.
        /// </summary>
        private string WriteRequest(string name, pfPgpEncryptorOperationType op, pfPgpEncryptorKeyType keyType, string keyPath, string source, string destination)
        {
            pfPgpEncryptorRequest r = new pfPgpEncryptorRequest();
            r.OperationType = op;
            r.KeyType = keyType;
            r.KeyPath = keyPath;
            // This must match the password the test gives the key store, and PrivateKeyPassword
            // must match the key pair's password.
            r.KeyStorePassword = "store secret";
            r.KeyStoreUserId = UserId;
            r.PrivateKeyPassword = "key secret";
            r.SourceObject = source;
            r.DestinationObject = destination;
            r.AsciiArmor = true;
            r.WithIntegrityCheck = true;
            r.Cypher = "AES_256";
            string file = Path.Combine(_dir, name);
            r.SaveToXmlFile(file);
            return file;
        }

        [Fact]
        public void Batch_EncryptsAndDecryptsWithKeyFilesAndWithAKeyStore()
        {
            string store = Path.Combine(_dir, "batch.keystore");
            // The key store is opened on a file path with a password, so the batch process can
            // later open the same store by path.
            KeyStore ks = new KeyStore(store, "store secret");
            ks.GenerateRsaKeyPair(1024, UserId, "key secret");
            string pub = Path.Combine(_dir, "pub.asc"), priv = Path.Combine(_dir, "priv.asc");
            ks.ExportPublicKey(pub, UserId, true);
            ks.ExportPrivateKey(priv, UserId, true);
            string plain = Path.Combine(_dir, "data.txt");
            File.WriteAllText(plain, "batch data to protect");

            // Each tuple gives the key type, the path used to encrypt and the path used to
            // decrypt; the key store serves for both.
            foreach (var key in new[] { Tuple.Create(pfPgpEncryptorKeyType.KeyFile, pub, priv), Tuple.Create(pfPgpEncryptorKeyType.KeyStore, store, store) })
            {
                // The key type is part of the output names, so the two rounds don't overwrite each
                // other's files.
                string encrypted = plain + "." + key.Item1 + ".pgp", decrypted = plain + "." + key.Item1 + ".out";
                Assert.Equal(0, RunBatch(WriteRequest("enc.xml", pfPgpEncryptorOperationType.Encryption, key.Item1, key.Item2, plain, encrypted)));
                Assert.Contains("BEGIN PGP MESSAGE", File.ReadAllText(encrypted));
                Assert.Equal(0, RunBatch(WriteRequest("dec.xml", pfPgpEncryptorOperationType.Decryption, key.Item1, key.Item3, encrypted, decrypted)));
                Assert.Equal("batch data to protect", File.ReadAllText(decrypted));
            }
        }

        [Fact]
        public void Batch_EndsWithExitCode1OnAStringRequestAWrongArgumentCountOrAFailure()
        {
            pfPgpEncryptorRequest r = new pfPgpEncryptorRequest();
            r.ObjectType = pfPgpEncryptorObjectType.String;
            string stringRequest = Path.Combine(_dir, "string.xml");
            r.SaveToXmlFile(stringRequest);
            // A request whose object type is String ends with exit code 1, and so does a run with
            // no argument.
            Assert.Equal(1, RunBatch(stringRequest));
            Assert.Equal(1, RunBatch());
            // This request names a key file that doesn't exist, which must also end with exit code
            // 1.
            string missingKey = WriteRequest("nokey.xml", pfPgpEncryptorOperationType.Encryption, pfPgpEncryptorKeyType.KeyFile, Path.Combine(_dir, "none.asc"), stringRequest, stringRequest + ".pgp");
            Assert.Equal(1, RunBatch(missingKey));
        }
    }
}

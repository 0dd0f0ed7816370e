/*
 * Saves an encryptor request to an XML file and loads it back. The test checks that the loaded
 * copy gives the same XML, keeps the chosen values, holds the source path in a SourceObject
 * element, and prints the private key password in its ToString text.
 */
using System;
using System.IO;
using pfPgpEncryptorObjects;
using Xunit;

namespace Security.Tests
{
    public class EncryptorRequestTests
    {
        [Fact]
        public void Request_SavedToXml_LoadsBackWithTheSameValues()
        {
            pfPgpEncryptorRequest r = new pfPgpEncryptorRequest();
            r.OperationType = pfPgpEncryptorOperationType.Decryption;
            r.KeyType = pfPgpEncryptorKeyType.KeyFile;
            r.KeyPath = "/tmp/secret.asc";
            r.PrivateKeyPassword = "pw";
            r.SourceObject = "/tmp/a.pgp";
            r.DestinationObject = "/tmp/a.txt";
            r.Cypher = "AES_256";
            r.AsciiArmor = true;
            // GetTempFileName creates an empty file, which SaveToXmlFile then writes over; the
            // finally block removes it even when an assert fails.
            string file = Path.GetTempFileName();
            try
            {
                r.SaveToXmlFile(file);
                pfPgpEncryptorRequest back = pfPgpEncryptorRequest.LoadFromXmlFile(file);
                // Comparing whole XML strings covers every property, including the ones left at
                // their defaults.
                Assert.Equal(r.ToXmlString(), back.ToXmlString());
                Assert.Equal(pfPgpEncryptorOperationType.Decryption, back.OperationType);
                Assert.Equal("AES_256", back.Cypher);
                Assert.Equal("/tmp/a.pgp", back.ToXmlDocument().DocumentElement["SourceObject"].InnerText);
                Assert.Contains("PrivateKeyPassword: pw", back.ToString());
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}

using System;
using System.IO;
using System.Collections;

using CalvoRia.Pgp;
using CalvoRia.BC;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;

using CalvoRia.Pgp.Logging;
using CalvoRia.Pgp.Exceptions;
using CalvoRia.Tar;

namespace CalvoRia.Pgp.Inspect
{
    /// <summary>
    /// This class contains methods that can be used to determine the structure 
    /// of openpgp(gpg) encrypted files. Its public methods will throw a NonPGPDataException in case if the
    /// used stream is not openpgp(pgp) data. 
    /// </summary>
    [Serializable]
    public sealed class PGPInspectLib
    {
        /// <summary>
        /// Determines whether the supplied file is encrypted with PublicKey encryption.
        /// </summary>
        public bool IsPublicKeyEncrypted(FileInfo encryptedFile)
        {
            // The file stream is disposed when the check returns, so the result must not depend on
            // reading the stream afterwards.
            using (Stream stream = encryptedFile.OpenRead())
            {
                return IsPublicKeyEncrypted(stream);
            }
        }

        /// <summary>
        /// Determines whether the supplied stream is encrypted with PublicKey encryption.
        /// </summary>
        /// <returns></returns>
        public bool IsPublicKeyEncrypted(Stream encryptedStream)
        {
            // PGPUtil.getDecoderStream returns a new stream that is based on input that can be
            // a binary or ASCII 7bit stream. How it works(from the comments in the PGPUtil.getDecoderStream):
            // Reads the first three bytes of the passed stream to decide whether it is ASCII armored.
            // If not, use it directly, otherwise call PgpUtilities.GetDecoderStream to decode.
            Stream decodedStream = PgpUtilities.GetDecoderStream(encryptedStream);
            var pgpLayer =  new PgpObjectFactory2(decodedStream); //we use PgpObjectFactory2 to overcome some problems in the BC version we are using (v  1.4.0.13)
            
            object message = null;
            try
            {
                message = pgpLayer.NextPgpObject();
            }
            catch (IOException ioex)
            {
                // message is still null whenever NextPgpObject throws, so this branch always wraps
                // the error as NonPGPDataException and the else branch is never reached.
                if (message == null)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioex);
                }
                else
                {
                    throw ioex;
                }
            }

            // the first object might be a PGP marker packet.
            if (message is PgpMarker)
            {
                // Only one leading marker packet is skipped; a second marker would fall through
                // and the method returns false.
                message = pgpLayer.NextPgpObject();
            }

            // The PGPEncryptedDataList() object is the outter most layer of the encrypted message
            if (message is PgpEncryptedDataList)
            {
                PgpEncryptedDataList encryptedList = (PgpEncryptedDataList)message;

                // The scan stops at the first public key entry, so a message that also carries
                // password entries still returns true here.
                foreach (PgpEncryptedData encryptedData in encryptedList.GetEncryptedDataObjects())
                {
                    if (encryptedData is PgpPublicKeyEncryptedData)
                    {
                        // if there is at least ONE element in the list, which is encrypted with public key
                        // the message is considered to be encrypted with Public key
                        return true;
                    }

                }
            }

            // if the message has no elements in the PgpEncryptedData list which are marked as encrypted with
            // public key --> the message is not considered to be publicly encrypted
            return false;
        }

        /// <summary>
        /// Determines whether the supplied file is encrypted with Password based encryption.
        /// </summary>
        public bool IsPBEEncrypted(FileInfo encryptedFile)
        {
            using (Stream stream = encryptedFile.OpenRead())
            {
                return IsPBEEncrypted(stream);
            }
        }

        /// <summary>
        /// Determines whether the supplied stream is encrypted with Password based encryption.
        /// </summary>
        public bool IsPBEEncrypted(Stream encryptedStream)
        {
            // PGPUtil.getDecoderStream returns a new stream that is based on input that can be
            // a binary or ASCII 7bit stream. How it works(from the comments in the PGPUtil.getDecoderStream):
            // Reads the first three bytes of the passed stream to decide whether it is ASCII armored.
            // If not, use it directly, otherwise call PgpUtilities.GetDecoderStream to decode.
            Stream decodedStream = PgpUtilities.GetDecoderStream(encryptedStream);
            var pgpLayer = new PgpObjectFactory2(decodedStream); //we use PgpObjectFactory2 to overcome some problems in the BC version we are using (v  1.4.0.13)
            
            object message = null;
            try
            {
                message = pgpLayer.NextPgpObject();
            }
            catch (IOException ioex)
            {
                // As in IsPublicKeyEncrypted, message is null at this point on every IOException,
                // so non-OpenPGP input always surfaces as NonPGPDataException.
                if (message == null)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioex);
                }
                else
                {
                    throw ioex;
                }
            }

            // the first object might be a PGP marker packet.
            if (message is PgpMarker)
            {
                message = pgpLayer.NextPgpObject();
            }

            // The PGPEncryptedDataList() object is the outter most layer of the encrypted message
            if (message is PgpEncryptedDataList)
            {
                PgpEncryptedDataList encryptedList = (PgpEncryptedDataList)message;

                foreach (PgpEncryptedData encryptedData in encryptedList.GetEncryptedDataObjects())
                {
                    // A message can hold both public key and password entries, so IsPBEEncrypted
                    // and IsPublicKeyEncrypted can both return true for the same file.
                    if (encryptedData is PgpPbeEncryptedData)
                    {
                        // if there is at least ONE element in the list, which is encrypted with Password
                        // based encryption, the message is considered to be encrypted that way
                        return true;
                    }

                }
            }
            else if (message is Pgp2xPbeEncryptedData)
            {
                // In PGP 2.x messages the Sym enpc layer is immediately after the Encrypted Data
                // there is no enc data list
                return true;
            }

            // if the message has no elements in the PgpEncryptedData list which are marked as encrypted with
            // a password --> the message is not considered to be password encrypted
            return false;
        }


        /// <summary>
        /// Determines whether the supplied file is signed, but not encrypted.
        /// </summary>
        public bool IsSignedOnly(FileInfo signedFile)
        {
            using (Stream stream = signedFile.OpenRead())
            {
                return IsSignedOnly(stream);
            }
        }

        /// <summary>
        /// Determines whether the supplied stream is signed, but not encrypted.
        /// </summary>
        /// <returns></returns>
        public bool IsSignedOnly(Stream signedStream)
        {
            // PGPUtil.getDecoderStream returns a new stream that is based on input that can be
            // a binary or ASCII 7bit stream. How it works(from the comments in the PGPUtil.getDecoderStream):
            // Reads the first three bytes of the passed stream to decide whether it is ASCII armored.
            // If not, use it directly, otherwise call PGPUtil.getDecoderStream to decode.
            Stream decodedStream = PgpUtilities.GetDecoderStream(signedStream);
            
            // Clear-signed text is detected from the armor header alone, before any packet is
            // parsed, so no NonPGPDataException is raised for it.
            if (decodedStream is ArmoredInputStream)
            {
                ArmoredInputStream armored = (ArmoredInputStream)decodedStream;
                if (armored.IsClearText())
                {
                    return true;
                }
            }
            
            var pgpLayer = new PgpObjectFactory2(decodedStream); //we use PgpObjectFactory2 to overcome some problems in the BC version we are using (v  1.4.0.13)
            object message = null;
            try
            {
                message = pgpLayer.NextPgpObject();
            }
            catch (IOException ioex)
            {
                if (message == null)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioex);
                }
                else
                {
                    throw ioex;
                }
            }
            
            // the first object might be a PGP marker packet.
            if (message is PgpMarker)
            {
                // The object after a marker is read outside the try block, so an IOException from
                // it propagates unwrapped.
                message = pgpLayer.NextPgpObject();
            }
            
            if (message is PgpOnePassSignatureList)
            {
                return true;
            }
            else if (message is PgpSignatureList) //detached signature
            {
                // A bare signature list with no one-pass header is still counted as signed only.
                return true;
            }
            else if (message is PgpCompressedData)
            {
                // In case the file is not encrypted but only signed and compressed(no literal layer)
                // use another PgpObjectFactory built using the uncompressed data stream
                var compressedStream = (PgpCompressedData)message;
                
                Stream infStream = null;
                
                try
                {                        
                    infStream = compressedStream.GetDataStream();
                }
                catch (PgpException ex)
                {
                    throw BaseLib.newPGPException(ex);
                }
                
                // The inner factory reads the decompressed stream; a compressed layer holding only
                // literal data makes the method return false.
                var compressedPgp = new PgpObjectFactory(infStream);
                message = compressedPgp.NextPgpObject();
                
                if (message is PgpOnePassSignatureList)
                {
                    return true;
                }
                else if (message is PgpSignatureList)
                {
                    return true;
                }
                
            }
            return false;
        }

        /// <summary>
        /// Returns key ids which was used to encrypt the supplied file.
        /// </summary>
        public long[] ListEncryptionKeyIds(FileInfo encryptedFile)
        {
            using (Stream stream = encryptedFile.OpenRead())
            {
                return ListEncryptionKeyIds(stream);
            }
        }

        /// <summary>
        /// Returns key ids which was used to encrypt the supplied stream.
        /// </summary>
        public long[] ListEncryptionKeyIds(Stream encryptedStream)
        {
            // PGPUtil.getDecoderStream returns a new stream that is based on input that can be
            // a binary or ASCII 7bit stream. How it works(from the comments in the PGPUtil.getDecoderStream):
            // Reads the first three bytes of the passed stream to decide whether it is ASCII armored.
            // If not, use it directly, otherwise call PGPUtil.getDecoderStream to decode.
            Stream decodedStream = PgpUtilities.GetDecoderStream(encryptedStream);
            var pgpLayer = new PgpObjectFactory2(decodedStream);  //we use PgpObjectFactory2 to overcome some problems in the BC version we are using (v  1.4.0.13)
            
            object message = null;
            try
            {
                message = pgpLayer.NextPgpObject();
            }
            catch (IOException ioex)
            {
                if (message == null)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioex);
                }
                else
                {
                    throw ioex;
                }
            }
            
            // the first object might be a PGP marker packet.
            if (message is PgpMarker)
            {
                message = pgpLayer.NextPgpObject();
            }
            
            // Only public key entries add ids, so a password-only message yields an empty array
            // rather than an error.
            IList idList = BaseLib.CreateArrayList();
            
            if (message is PgpEncryptedDataList)
            {
                PgpEncryptedDataList encryptedList = (PgpEncryptedDataList)message;
                foreach (PgpEncryptedData encryptedData in encryptedList.GetEncryptedDataObjects())
                {
                    if (encryptedData is PgpPublicKeyEncryptedData)
                    {

                        PgpPublicKeyEncryptedData publicKeyEncrypted = (PgpPublicKeyEncryptedData)encryptedData;
                        idList.Add(publicKeyEncrypted.KeyId);
                    }
                }
            }
            
            // convert return array
            long[] returnArr = new long[idList.Count];
            for (int i = 0; i < idList.Count; i++)
            {
                // The unboxing cast to long relies on KeyId being stored as a boxed long.
                returnArr[i] = (long)idList[i];
            }
            return returnArr;
        }

        /// <summary>
        /// Returns key ids which was used to sign the supplied file. This method does not
        /// verify if the signature is valid. It only returns the ids of the keys that were used to sign
        /// the supplied data. So in case of cleartext signature or signed only data the signature 
        /// is not validated.
        /// 
        /// </summary>
        public long[]  ListSigningKeyIds(FileInfo signedOnlyFile)
        {
            using (Stream stream = signedOnlyFile.OpenRead())
            {
                // Passing null for the key stream means an encrypted file raises
                // WrongPrivateKeyException instead of returning ids.
                return ListSigningKeyIds(stream, null, null);
            }
        }

        /// <summary>
        /// Returns key ids which was used to sign the supplied stream. This method does not
        /// verify if the signature is valid. It only returns the ids of the keys that were used to sign
        /// the supplied data. So in case of cleartext signature or signed only data the signature 
        /// is not validated.
        /// 
        /// </summary>
        public long[] ListSigningKeyIds(Stream signedOnlyStream)
        {
            return ListSigningKeyIds(signedOnlyStream, null, null);
        }

        /// <summary>
        /// Returns key ids which was used to sign the supplied file.
        /// For Public key encrypted file the private key is requried, in case the supplied private key could not
        /// be used to decrypt the file the thrown exception is WrongPrivateKeyException.
        /// </summary>
        public long[] ListSigningKeyIds(FileInfo encryptedFile, FileInfo privateKeyFile, String privateKeyPassword)
        {
            using (Stream encryptedStream = encryptedFile.OpenRead())
            {
                using (Stream privateKeyStream = privateKeyFile.OpenRead())
                {
                    return ListSigningKeyIds(encryptedStream, privateKeyStream, privateKeyPassword);
                }
            }
            
        }

        /// <summary>
        /// Returns key ids which was used to sign the supplied stream.
        /// For Public key encrypted file the private key is requried, in case the supplied private key could not
        /// be used to decrypt the file the thrown exception is WrongPrivateKeyException.
        /// </summary>
        public long[] ListSigningKeyIds(Stream encryptedStream, Stream privateKeyStream, String privateKeyPassword)
        {
            // PGPUtil.getDecoderStream returns a new stream that is based on input that can be
            // a binary or ASCII 7bit stream. How it works(from the comments in the PGPUtil.getDecoderStream):
            // Reads the first three bytes of the passed stream to decide whether it is ASCII armored.
            // If not, use it directly, otherwise call PGPUtil.getDecoderStream to decode.
            Stream decodedStream = PgpUtilities.GetDecoderStream(encryptedStream);
            var pgpLayer = new PgpObjectFactory2(decodedStream);  //we use PgpObjectFactory2 to overcome some problems in the BC version we are using (v  1.4.0.13)
            
            object message = null;
            try
            {
                message = pgpLayer.NextPgpObject();
            }
            catch (IOException ioex)
            {
                if (message == null)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioex);
                }
                else
                {
                    // Unlike the boolean checks, this overload rewraps the error as PGPException
                    // rather than rethrowing the IOException.
                    throw new PGPException(ioex.Message, ioex);
                }
            }
            
            // the first object might be a PGP marker packet.
            if (message is PgpMarker)
            {
                message = pgpLayer.NextPgpObject();
            }
            
            
            if (message is PgpEncryptedDataList)
            {                
                PgpEncryptedDataList encryptedList = (PgpEncryptedDataList)message;

                try
                {
                    // The null check sits inside the try, but only SignatureException is caught,
                    // so WrongPrivateKeyException still reaches the caller.
                    if (privateKeyStream == null)
                        throw new WrongPrivateKeyException("The private key stream parameter is null!");

                    // signatureVerify is true here, so an encrypted message whose plaintext
                    // starts with a one-pass signature list returns the signer key ids.
                    return ListSigningKeysFromEncryptedData(encryptedList, true, null, privateKeyStream, privateKeyPassword, null);
                }
                catch (SignatureException)
                {
                    // the signature is invalid - do nothing
                }
                
            }
            else if (message is PgpCompressedData)
            {
                try
                {
                    return ListSigningKeysFromCompressedData((PgpCompressedData)message);
                }
                catch (SignatureException)
                {
                    // the signature is invalid - do nothing
                }
            }
            else if (message is PgpOnePassSignatureList)
            {
                return ListSigningKeysFromOnePassSignatureList((PgpOnePassSignatureList)message);
            }
            else if (message is PgpSignatureList)
            {
                return ListSigningKeysFromSignatureList((PgpSignatureList)message);
            }

            // Literal-only, password-encrypted or unrecognised messages all end here with an empty
            // array.
            return new long[0];
        }

        /// <summary>
        /// Returns a list of the files and directories contained in an OpenPGP file
        /// Use this method to analyze a file which needs a private key to be decrypted.
        /// </summary>
        public ContentItem[] ListOpenPgpFile(String fileName, String privateKeyFileName, String privateKeyPassword)
        {
            // FileShare.ReadWrite lets the files be inspected while another process still has them
            // open for writing.
            using (Stream privateKeyStream = new FileStream(privateKeyFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (Stream openPgpStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return ListOpenPgpStream(openPgpStream, privateKeyStream, privateKeyPassword);
                }
            }
        }

        /// <summary>
        /// Returns a list of the files and directories contained in an OpenPGP stream
        /// Use this method to analyze a stream which needs a private key to be decrypted.
        /// </summary>
        public ContentItem[] ListOpenPgpStream(Stream encryptedStream, Stream privateKeyStream, String privateKeyPassword)
        {
            // PGPUtil.getDecoderStream returns a new stream that is based on input that can be
            // a binary or ASCII 7bit stream. How it works(from the comments in the PGPUtil.getDecoderStream):
            // Reads the first three bytes of the passed stream to decide whether it is ASCII armored.
            // If not, use it directly, otherwise call PGPUtil.getDecoderStream to decode.
            Stream decodedStream = PgpUtilities.GetDecoderStream(encryptedStream);
            // Unlike the other public methods, this one uses the plain PgpObjectFactory rather
            // than PgpObjectFactory2.
            var pgpFactory = new PgpObjectFactory(decodedStream);
            
            object message = null;
            try
            {
                message = pgpFactory.NextPgpObject();
            }
            catch (IOException ioex)
            {
                if (message == null)
                {
                    throw new NonPGPDataException("The supplied data is not a valid OpenPGP message", ioex);
                }
                else
                {
                    throw new PGPException(ioex.Message, ioex);
                }
            }
            
            // the first object might be a PGP marker packet.
            if (message is PgpMarker)
            {
                message = pgpFactory.NextPgpObject();
            }
            
            bool dummy = false;
            ContentItem[] result = new ContentItem[0];

            if (message is PgpEncryptedDataList)
            {
                PgpEncryptedDataList encryptedList = (PgpEncryptedDataList)message;

                try
                {
                    // A SignatureException leaves result as the empty array, so the caller cannot
                    // tell it apart from an empty message.
                    result = AnalyzeEncryptedData(encryptedList, false, out dummy, null, privateKeyStream, privateKeyPassword, null);
                }
                catch (SignatureException)
                {
                    // do nothing
                }
            }
            else if (message is PgpCompressedData)
            {
                try
                {
                    result = AnalyzeCompressedData((PgpCompressedData)message, false, out dummy, null, null);
                }
                catch (SignatureException)
                {
                    // do nothing
                }
            }
            else
            {
                // A signed-only or literal-only message reaches this branch and throws, since only
                // encrypted or compressed layers are listed.
                throw new PGPException("Unknown message format: " + message.GetType().FullName);
            }
            return result;
        }

        /// <summary>
        /// An encrypted file can either be encrypted and signed, just encrypted or signed only.
        /// This method is used to list the contained literal data.
        /// </summary>
        private ContentItem[] AnalyzeEncryptedData(PgpEncryptedDataList enc, bool signatureVerify, out bool hasSignature, KeyStore keyStore, Stream privateKeyStream, String passwd, Stream publicKeyStream)
        {
            hasSignature = false;
            
            // decide from where to take the secret key collection. In case if a key stream is present, the
            // keys are taken from it, in other case the key store is used.
            PgpSecretKeyRingBundle cKeyStore = null;
            if (privateKeyStream != null)
            {
                // A supplied key stream takes precedence; keyStore is only read when
                // privateKeyStream is null, and must then be non-null.
                cKeyStore = BaseLib.CreatePgpSecretKeyRingBundle(privateKeyStream, passwd);
            }
            else
            {
                cKeyStore = keyStore.secCollection;
            }

            PgpPrivateKey pk = null;
            PgpPublicKeyEncryptedData pde = null;
            foreach (PgpEncryptedData encryptedData in enc.GetEncryptedDataObjects())
            {
                if (encryptedData is PgpPublicKeyEncryptedData)
                {
                    pde = (PgpPublicKeyEncryptedData)encryptedData;
                    
                    // passwd.ToCharArray() throws NullReferenceException when no password is
                    // given, even for a key that does not need one.
                    pk = BaseLib.GetPrivateKey(cKeyStore, pde.KeyId, passwd.ToCharArray());
                    if (pk != null)
                    {
                        break;
                    }
                }
            }
            
            // Only public key entries are tried, so a password-encrypted list always ends here
            // with WrongPrivateKeyException.
            if (pk == null)
            {
                throw new WrongPrivateKeyException("Secret key for message not found.");
            }
            
            // pde is the entry whose key was found, because the loop breaks on the first match.
            Stream clear = pde.GetDataStream(pk);
            var plainFact = new PgpObjectFactory(clear);
            
            object message = plainFact.NextPgpObject();
                                   
            if (message is PgpCompressedData)
            {
                return AnalyzeCompressedData((PgpCompressedData)message, signatureVerify, out hasSignature, keyStore, publicKeyStream);
            }
            else if (message is PgpOnePassSignatureList)
            {
                hasSignature = true;
                if (signatureVerify)
                {
                    return AnalyzeSignedData((PgpOnePassSignatureList)message, plainFact, keyStore, publicKeyStream);
                }
                else
                {
                    return AnalyzeSignedData((PgpOnePassSignatureList)message, plainFact, null, null);
                }
            }
            else if (message is PgpLiteralData)
            {
                return AnalyzeLiteralData((PgpLiteralData)message);
                
            }
            else
            {
                // Calling GetType on a null message at the end of the data throws
                // NullReferenceException instead of this PGPException.
                throw new PGPException("Unknown message encountered: " + message.GetType());
            }
        }

        /// <summary>
        /// Method used to analyze the compressed data layer.
        /// </summary>
        private ContentItem[] AnalyzeCompressedData(PgpCompressedData message, bool verifySignature, out bool hasSignature, KeyStore keyStore, Stream publicKeyStream)
        {
            hasSignature = false;
            
            var openpgpLayerFact = new PgpObjectFactory(message.GetDataStream());
            object openpgpMessage = openpgpLayerFact.NextPgpObject();

            // the final data could be a literal data, which is the actual content
            // or a signature list package, which is followed by the literal data package.
            if (openpgpMessage is PgpLiteralData)
            {
                return AnalyzeLiteralData((PgpLiteralData)openpgpMessage);
            }
            else if (openpgpMessage is PgpOnePassSignatureList)
            {
                hasSignature = true;
                if (verifySignature)
                {
                    return AnalyzeSignedData((PgpOnePassSignatureList)openpgpMessage, openpgpLayerFact, keyStore, publicKeyStream);
                }
                else
                {
                    return AnalyzeSignedData((PgpOnePassSignatureList)openpgpMessage, openpgpLayerFact, null, null);
                }
            }
            else if (openpgpMessage is PgpSignatureList)
            {
                hasSignature = true;
                if (verifySignature)
                {
                    return AnalyzeSignedDataVersion3((PgpSignatureList)openpgpMessage, openpgpLayerFact, keyStore, publicKeyStream);
                }
                else
                {
                    return AnalyzeSignedDataVersion3((PgpSignatureList)openpgpMessage, openpgpLayerFact, null, null);
                }
            }
            else
            {
                // otherwise signal an exception
                throw new PGPException("Unknown message format: " + openpgpMessage.GetType());
            }
        }

        /// <summary>
        /// Used to analyze the data that follows a one pass signature list.
        /// </summary>
        private ContentItem[] AnalyzeSignedData(PgpOnePassSignatureList onePassList, PgpObjectFactory factory, KeyStore keyStore, Stream publicKeyStream)
        {            
            // OnePassSignature and signature list are followed(according to RFC-1991: 5.5.1) by a literal data packet. 
            // The actual data we care about is LiteralData, we return its content items.
            object datum = factory.NextPgpObject();

            ContentItem[] result = new ContentItem[0];
            if (datum is PgpLiteralData)
            {
                result = AnalyzeLiteralData((PgpLiteralData)datum);
            }
            else
            {
                throw new PGPException("Unknown message format: " + datum.GetType());
            }

            return result;
        }

        /// <summary>
        /// Used to analyze the data that follows an old style signature list.
        /// </summary>
        private ContentItem[] AnalyzeSignedDataVersion3(PgpSignatureList signatureList, PgpObjectFactory factory, KeyStore keyStore, Stream publicKeyStream)
        {
            // OnePassSignature and signature list are followed(according to RFC-1991: 5.5.1) by a literal data packet. 
            // The actual data we care about is LiteralData, we return its content items.
            object datum = factory.NextPgpObject();

            ContentItem[] result = new ContentItem[0];
            if (datum is PgpLiteralData)
            {
                result = AnalyzeLiteralData((PgpLiteralData)datum);
            }
            else
            {
                throw new PGPException("Unknown message format: " + datum.GetType());
            }

            return result;
        }

        private ContentItem[] AnalyzeLiteralData(PgpLiteralData ld)
        {
            // get the name of the literal data packet
            String fileName = ld.FileName;
            // The comparison is case-insensitive, so "a.tar" and "A.TAR" are both listed as
            // archives.
            if (fileName.ToUpper().EndsWith(".TAR")) // the file is tarred - needs to be untarred   
            {
                var tarInput = new TarReader(ld.GetInputStream());
                
                IList entries = BaseLib.CreateArrayList();
                while (tarInput.MoveNext())
                {                        
                    // Each archive entry is added as a file; the directory flag of ContentItem is
                    // never set here.
                    entries.Add(new ContentItem(tarInput.Current.FileName, tarInput.Current.getModTime()));
                }
                return BaseLib.ToArray<ContentItem>(entries);
            }
            else
            {
                // A non-tar literal packet always produces exactly one item with the packet's own
                // name and time.
                return new ContentItem[] { new ContentItem(fileName, ld.ModificationTime) };
            }
        }

        /// <summary>
        /// Returns an array with the ids of the signature keys for the provided encrypted data list
        /// </summary>
        private long[] ListSigningKeysFromEncryptedData(PgpEncryptedDataList enc, bool signatureVerify, KeyStore keyStore, Stream privateKeyStream, String passwd, Stream publicKeyStream)
        {
            PgpPrivateKey pk = null;
            
            // decide from where to take the secret key collection. In case if a key stream is present, the
            // keys are taken from it, in other case the key store is used.
            PgpSecretKeyRingBundle cKeyStore = null;
            if (privateKeyStream != null)
            {
                cKeyStore = BaseLib.CreatePgpSecretKeyRingBundle(privateKeyStream, passwd);
            }
            else
            {
                cKeyStore = keyStore.secCollection;
            }
            
            PgpPublicKeyEncryptedData pde = null;
            foreach (PgpEncryptedData encryptedData in enc.GetEncryptedDataObjects())
            {
                if (encryptedData is PgpPublicKeyEncryptedData)
                {
                    pde = (PgpPublicKeyEncryptedData)encryptedData;
                    
                    // As in AnalyzeEncryptedData, a null password throws here before any key is
                    // tried.
                    pk = BaseLib.GetPrivateKey(cKeyStore, pde.KeyId, passwd.ToCharArray());
                    if (pk != null)
                    {
                        break;
                    }
                }
            }
            
            if (pk == null)
            {
                throw new WrongPrivateKeyException("secret key for message not found.");
            }

            // read the encrypted stream

            Stream clear = null;
            try
            {
                clear = pde.GetDataStream(pk);
            }
            catch (PgpException px)
            {
                throw BaseLib.newPGPException(px);
            }

            var plainFact = new PgpObjectFactory(clear);
            // The encrypted layer is not integrity-checked here; only the first packet of the
            // plaintext is read.
            object message = plainFact.NextPgpObject();
            
            // well-formated encrypted and signed message always contains compressed data.
            if (message is PgpCompressedData)
            {
                return ListSigningKeysFromCompressedData((PgpCompressedData)message);
            }
            else if (message is PgpOnePassSignatureList)
            {
                // signed but not compressed
                if (signatureVerify)
                {
                    return ListSigningKeysFromOnePassSignatureList((PgpOnePassSignatureList)message);
                }
            }
            else if (message is PgpSignatureList)
            {
                // old signatures by PGP 2.x, just signed but not compressed
                return ListSigningKeysFromSignatureList((PgpSignatureList)message);
            }

            // An unsigned literal-only plaintext returns an empty array rather than an error.
            return new long[0];
        }

        /// <summary>
        /// Supplied with a message of type CompressedData will return an array 
        /// with the used signing keys
        /// </summary>
        private long[] ListSigningKeysFromCompressedData(PgpCompressedData cData)
        {
            Stream clear = null;
            try
            {
                clear = cData.GetDataStream();
            }
            catch (PgpException px)
            {
                throw BaseLib.newPGPException(px);
            }

            var sigDataFact = new PgpObjectFactory(clear);
            object sigData = sigDataFact.NextPgpObject();
            if (sigData is PgpOnePassSignatureList)
            {
                return ListSigningKeysFromOnePassSignatureList((PgpOnePassSignatureList)sigData);
            }
            else if (sigData is PgpSignatureList)
            {
                return ListSigningKeysFromSignatureList((PgpSignatureList)sigData);
            }
            else
            {
                // content is not signed
                return new long[0];
            }
        }

        /// <summary>
        /// Returns an array with the ids of the signature keys for the provided signature list
        /// </summary>
        private long[] ListSigningKeysFromSignatureList(PgpSignatureList onePassList)
        {
            // The array length equals the list count, so a list with one signature yields exactly
            // one id even if ids repeat.
            long[] keyIdsArr = new long[onePassList.Count];
            for (int i = 0; i != onePassList.Count; i++)
            {
                PgpSignature signature = onePassList[i];
                keyIdsArr[i] = signature.KeyId;
            }
            return keyIdsArr;
        }

        /// <summary>
        /// Returns an array with the ids of the signature keys for the provided one pass
        /// signature list.
        /// </summary>
        private long[] ListSigningKeysFromOnePassSignatureList(PgpOnePassSignatureList onePassList)
        {
            // Ids are returned in packet order, one per one-pass header, and duplicates are kept.
            long[] keyIdsArr = new long[onePassList.Count];
            for (int i = 0; i != onePassList.Count; i++)
            {
                keyIdsArr[i] = onePassList[i].KeyId;
            }
            return keyIdsArr;
        }
    }
}

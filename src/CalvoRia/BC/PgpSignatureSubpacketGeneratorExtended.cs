using CalvoRia.Util;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Utilities;
using System;
using System.Collections;
using System.Reflection;

namespace CalvoRia.BC
{
    /// <summary>
    /// Subpackets set through these methods go into this class's own list, and Generate reads only
    /// that list, in insertion order. Repeated calls add duplicate subpackets rather than replacing
    /// earlier ones.
    /// </summary>
    internal class PgpSignatureSubpacketGeneratorExtended : PgpSignatureSubpacketGenerator
    {
        private ArrayList list = new ArrayList();

        /// <summary>Set revocation state flag for a signature</summary>
        /// <param name="isCritical">True if the packet is critical.</param>
        /// <param name="isRevocable">True if the signature is revocable.</param>
        public void SetRevocable(
            bool isCritical,
            bool isRevocable)
        {
            list.Add(new Revocable(isCritical, isRevocable));
        }


        /// <summary>Set export certification state flag for a signature</summary>
        /// <param name="isCritical">True if the packet is critical.</param>
        /// <param name="isExportable">True if the signature is exportable.</param>
        public void SetExportable(
            bool isCritical,
            bool isExportable)
        {
            list.Add(new Exportable(isCritical, isExportable));
        }

        /// <summary>Sets the trust</summary>
        public void SetTrust(
            bool isCritical,
            int depth,
            int trustAmount)
        {
            list.Add(new TrustSignature(isCritical, depth, trustAmount));
        }


        /**
            * Set the number of seconds a key is valid for after the time of its
            * creation.A value of zero means the key never expires.
            *
            * @param isCritical
            *            true if the packet is critical.
            * @param seconds
            *            number of seconds - 0 means never.
            */
        public void SetKeyExpirationTime(
            bool isCritical,
            long seconds)
        {
            list.Add(new KeyExpirationTime(isCritical, seconds));
        }

        /**
            * Set the number of seconds a signature is valid for after the time of its
            * creation. A value of zero means the signature never expires.
            *
            * @param isCritical
            *            true if the packet is critical.
            * @param seconds
            *            number of seconds - 0 means never.
            */
        public void SetSignatureExpirationTime(
            bool isCritical,
            long seconds)
        {
            list.Add(new SignatureExpirationTime(isCritical, seconds));
        }

        public void SetSignatureCreationTime(
            bool isCritical,
            DateTime date)
        {
            list.Add(new SignatureCreationTime(isCritical, date));
        }

        public void SetPreferredHashAlgorithms(
            bool isCritical,
            int[] algorithms)
        {
            list.Add(new PreferredAlgorithms(SignatureSubpacketTag.PreferredHashAlgorithms, isCritical, algorithms));
        }

        public void SetPreferredSymmetricAlgorithms(
            bool isCritical,
            int[] algorithms)
        {
            list.Add(new PreferredAlgorithms(SignatureSubpacketTag.PreferredSymmetricAlgorithms, isCritical, algorithms));
        }

        public void SetPreferredCompressionAlgorithms(
            bool isCritical,
            int[] algorithms)
        {
            list.Add(new PreferredAlgorithms(SignatureSubpacketTag.PreferredCompressionAlgorithms, isCritical, algorithms));
        }

        /// <param name="isCritical">True if the packet is critical.</param>
        /// <param name="flags">bitwise OR of the KeyFlag values.</param>
        public void SetKeyFlags(
            bool isCritical,
            int flags)
        {
            list.Add(new KeyFlags(isCritical, flags));
        }

        public void SetSignerUserId(
            bool isCritical,
            string userId)
        {
            // Checked here so a null fails with the parameter name before any subpacket is built.
            if (userId == null)
            {
                throw new ArgumentNullException("userId");
            }

            list.Add(new SignerUserId(isCritical, userId));
        }

        public void SetEmbeddedSignature(
            bool isCritical,
            PgpSignature pgpSignature)
        {
            byte[] sigSub = pgpSignature.GetEncoded();

            // The encoded signature begins with leading header bytes that the subpacket must not
            // carry. 2 are dropped, or 3 when the rest exceeds 256 bytes. Example: a 200-byte
            // encoding keeps 198, and a 300-byte one keeps 297.
            byte[] v = new byte[sigSub.Length - (sigSub.Length - 1 > 256 ? 3 : 2)];

            Array.Copy(sigSub, sigSub.Length - v.Length, v, 0, v.Length);

            list.Add(new EmbeddedSignature(isCritical, false, v));
        }

        /// <param name="isCritical">True if the packet is critical.</param>
        /// <param name="isPrimaryUserId">If true the user id is primary.</param>
        public void SetPrimaryUserId(
            bool isCritical,
            bool isPrimaryUserId)
        {
            list.Add(new PrimaryUserId(isCritical, isPrimaryUserId));
        }

        /**
        * add a notation data packet.
        *
        * @param isCritical
        *            true if the packet is critical.
        * @param isHumanReadable
        *            true if notation data is findable-printable UTF-7 (string values only)
        * @param notationName
        *            the name of the notation.
        * @param notationValue
        *            the value for the notation.
        */
        public void SetNotationData(
            bool isCritical,
            bool isHumanReadable,
            string notationName,
            string notationValue)
        {
            list.Add(new NotationData(isCritical, isHumanReadable, notationName, notationValue));
        }

        public PgpSignatureSubpacketVector Generate()
        {
            // An empty list gives an empty array, which produces a vector with no subpackets.
            SignatureSubpacket[] v = (SignatureSubpacket[])list.ToArray(typeof(SignatureSubpacket));
            object instance = null;

            Type type = typeof(PgpSignatureSubpacketVector);
            ConstructorInfo ret = null;
            // The single-array constructor is not public, so it is looked up by reflection. If
            // none matches, ret stays null and the Invoke call throws.
            foreach (var constructor in type.GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance))
            {
                var prms = constructor.GetParameters();
                if (prms.Length == 1
                    && prms[0].ParameterType.IsArray
                    && prms[0].Member.DeclaringType.FullName.Equals("Org.BouncyCastle.Bcpg.OpenPgp.PgpSignatureSubpacketVector"))
                {
                    ret = constructor;
                    break;
                }
            }
            instance = ret.Invoke(new Object[] { v });

            return (PgpSignatureSubpacketVector)instance;
        }

        /**
            * add a revocation reason packet.
            *
            * @param isCritical
            *            true if the packet is critical.
            * @param reason
            *            the revocation reason code.
            * @param description
            *            the reason description.
            */
        public void SetRevocationReason(
            bool isCritical,
            byte reason,
            string description)
        {
            this.list.Add(new RevocationReason(isCritical, reason, description));
        }

        /**
         * add a revocation key packet.
         *
         * @param isCritical true if the packet is critical.
         * @param keyAlgorithm the algorithm used for the revocation key.
         * @param fingerprint the fingerprint for the revocation key.
         */
        public void SetRevocationKey(bool isCritical, byte keyAlgorithm, byte[] fingerprint)
        {
            // Always uses the default class, never the sensitive one.
            this.list.Add(new RevocationKey(isCritical, RevocationKey.CLASS_DEFAULT, keyAlgorithm, fingerprint));
        }

        /**
         * add an issuer key ID packet.
         *
         * @param isCritical true if the packet is critical.
         * @param keyID the ID of the key that issued the signature and which can be used to verify it.
         */
        public void SetIssuerKeyID(bool isCritical, long keyID)
        {
            this.list.Add(new IssuerKeyId(isCritical, keyID));
        }
    }

    /// <summary>
    /// Data layout: class byte, algorithm byte, then the fingerprint. A 20-byte fingerprint gives
    /// 22 bytes of data.
    /// </summary>
    internal class RevocationKey : SignatureSubpacket
    {
        public const byte CLASS_DEFAULT = 0x80;

        /// <summary>
        /// A separate bit from 0x80, so the two can be combined in the class byte.
        /// </summary>
        public const byte CLASS_SENSITIVE = 0x40;

        public RevocationKey(bool isCritical, byte[] data)
            : base(SignatureSubpacketTag.RevocationKey, isCritical, false, data)
        {
        }

        public RevocationKey(
            bool isCritical,
            byte signatureClass,
            byte keyAlgorithm,
            byte[] fingerprint)
            : base(SignatureSubpacketTag.RevocationKey, isCritical, false, CreateData(signatureClass, keyAlgorithm, fingerprint))
        {
        }

        private static byte[] CreateData(byte signatureClass, byte keyAlgorithm, byte[] fingerprint)
        {
            byte[] data = new byte[2 + fingerprint.Length];
            data[0] = signatureClass;
            data[1] = keyAlgorithm;
            Array.Copy(fingerprint, 0, data, 2, fingerprint.Length);
            return data;
        }

        public byte SignatureClass
        {
            get { return GetData()[0]; }
        }

        public byte Algorithm
        {
            get { return GetData()[1]; }
        }

        public byte[] GetFingerprint()
        {
            byte[] data = GetData();
            // Assumes the data holds at least the two leading bytes. Shorter data gives a negative
            // length, and the allocation throws.
            byte[] fingerprint = new byte[data.Length - 2];
            Array.Copy(data, 2, fingerprint, 0, fingerprint.Length);
            return fingerprint;
        }
    }

    /// <summary>
    /// Data layout: one reason byte, then the description as UTF-8 with no terminator. An empty
    /// description therefore gives exactly 1 byte of data.
    /// </summary>
    internal class RevocationReason
        : SignatureSubpacket
    {
        public const byte REASON_NO_REASON = 0;
        public const byte REASON_KEY_SUPERSEDED = 1;
        public const byte REASON_KEY_COMPROMISED = 2;
        public const byte REASON_KEY_NO_LONGER_USED = 3;
        /// <summary>
        /// Values 4 to 31 have no constant here. 32 is the user ID case.
        /// </summary>
        public const byte REASON_USER_NO_LONGER_USED = 32;

        public RevocationReason(bool isCritical, byte[] data)
            : base(SignatureSubpacketTag.RevocationReason, isCritical, false, data)
        {
        }

        public RevocationReason(bool isCritical, byte reason, string description)
            : base(SignatureSubpacketTag.RevocationReason, isCritical, false, CreateData(reason, description))
        {
        }

        private static byte[] CreateData(byte reason, string description)
        {
            byte[] descBytes = Strings.ToUtf8ByteArray(description);
            byte[] data = new byte[1 + descBytes.Length];
            data[0] = reason;
            Array.Copy(descBytes, 0, data, 1, descBytes.Length);
            return data;
        }

        public byte getRevocationReason()
        {
            return GetData()[0];
        }

        public string getRevocationDescription()
        {
            byte[] data = GetData();
            // Only the reason byte is present, so no description was stored.
            if (data.Length == 1)
            {
                return string.Empty;
            }

            byte[] descBytes = new byte[data.Length - 1];
            Array.Copy(data, 1, descBytes, 0, descBytes.Length);

            return Strings.FromUtf8ByteArray(descBytes);
        }
    }
}

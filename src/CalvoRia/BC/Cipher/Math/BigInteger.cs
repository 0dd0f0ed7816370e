/*
 * Wraps an immutable Bouncy Castle BigInteger behind lower-case method names; every result is
 * built through the private constructor, so each operation returns a new wrapper. Random values
 * share one SecureRandom, equality and ordering compare the wrapped values, and the implicit
 * conversion from long lets plain numbers take part in subtraction and comparisons.
 */
using Org.BouncyCastle.Security;

namespace CalvoRia.BC.Cipher.Math
{
    /// <summary>
    /// Arbitrary-precision integer of the ElGamal generator, held in a Bouncy Castle BigInteger:
    /// only the members that ElGamal and KeyStore use.
    /// </summary>
    public class BigInteger
    {
        /// <summary>
        /// One generator for the whole process, shared by both random factories.
        /// </summary>
        private static readonly SecureRandom _random = new SecureRandom();
        private readonly Org.BouncyCastle.Math.BigInteger _value;

        public BigInteger() : this(0) { }
        public BigInteger(long value) : this(Org.BouncyCastle.Math.BigInteger.ValueOf(value)) { }
        private BigInteger(Org.BouncyCastle.Math.BigInteger value) { _value = value; }

        /// <summary>A random probable prime of exactly bits bits.</summary>
        public static BigInteger genPseudoPrime(int bits)
        {
            // Certainty 100 bounds the chance that a composite passes Bouncy Castle's primality
            // test by 2^-100.
            return new BigInteger(new Org.BouncyCastle.Math.BigInteger(bits, 100, _random));
        }

        /// <summary>A random non-negative number of at most bits bits.</summary>
        public static BigInteger genRandom(int bits)
        {
            // Uniform from 0 to 2^bits − 1; for example, 8 bits gives 0 to 255.
            return new BigInteger(new Org.BouncyCastle.Math.BigInteger(bits, _random));
        }

        public BigInteger modPow(BigInteger exp, BigInteger n)
        {
            return new BigInteger(_value.ModPow(exp._value, n._value));
        }

        public string ToString(int radix) { return _value.ToString(radix); }
        public override bool Equals(object obj) { return obj is BigInteger b && _value.Equals(b._value); }
        public override int GetHashCode() { return _value.GetHashCode(); }

        public static implicit operator BigInteger(long value) { return new BigInteger(value); }
        public static BigInteger operator -(BigInteger a, BigInteger b) { return new BigInteger(a._value.Subtract(b._value)); }
        /// <summary>
        /// The static object.Equals returns true for two nulls and false for one null before it
        /// calls the override.
        /// </summary>
        public static bool operator ==(BigInteger a, BigInteger b) { return Equals(a, b); }
        public static bool operator !=(BigInteger a, BigInteger b) { return !Equals(a, b); }
        /// <summary>
        /// Unlike ==, these dereference both operands, so neither may be null.
        /// </summary>
        public static bool operator >=(BigInteger a, BigInteger b) { return a._value.CompareTo(b._value) >= 0; }
        public static bool operator <=(BigInteger a, BigInteger b) { return a._value.CompareTo(b._value) <= 0; }
    }
}

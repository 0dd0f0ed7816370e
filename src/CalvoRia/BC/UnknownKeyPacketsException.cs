using System;

namespace CalvoRia.BC
{
    /// <summary>Exception to be thrown where a Pgp Public keyring does not conform to RFC 4880 and uses unknown (i.e. Micofoft's) key packet structures.</summary>
    internal class UnknownKeyPacketsException : Exception
    {
        /// <summary>Construct an exception message.</summary>
        public UnknownKeyPacketsException(string message) : base(message)
        {
        }

        /// <summary>Construct an exception message with an underlying exception trying to read in the packets.</summary>
        public UnknownKeyPacketsException(string message, Exception underlying) : base(message, underlying)
        {
        }
    }
}

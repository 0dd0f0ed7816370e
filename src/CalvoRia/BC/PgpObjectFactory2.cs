using System;
using System.IO;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace CalvoRia.BC
{
    /// <summary>
    /// A PgpObjectFactory that, while LoadingKey is set, reports a packet it cannot read as
    /// UnknownKeyPacketsException, so that key loaders keep the rings read before it.
    /// </summary>
    internal class PgpObjectFactory2 : PgpObjectFactory
    {
        public PgpObjectFactory2(Stream inputStream) : base(inputStream)
        {
        }

        /// <summary>True while key rings are read.</summary>
        public bool LoadingKey { get; set; }

        public new PgpObject NextPgpObject()
        {
            try
            {
                return base.NextPgpObject();
            }
            catch (IOException ex) when (LoadingKey)
            {
                throw new UnknownKeyPacketsException(ex.Message, ex);
            }
        }
    }
}

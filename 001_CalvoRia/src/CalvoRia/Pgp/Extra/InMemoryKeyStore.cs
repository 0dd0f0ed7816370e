using System;

namespace CalvoRia.Pgp.Extra
{
    /// <summary>
    /// Implementation of the <see cref="CalvoRia.Pgp.KeyStore"/> class which stores its keys in memory.
    /// </summary>
    [Serializable]
    public class InMemoryKeyStore : KeyStore
    {
        /// <summary>
        /// All storage behaviour comes from KeyStore; this type only fixes the in-memory name.
        /// </summary>
        public InMemoryKeyStore()
            : base()
        {
        }
    }
}

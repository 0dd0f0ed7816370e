/*
 * A serializable KeyStore subclass that adds no members and only calls the base constructor.
 */
using System;

namespace CalvoRia.Pgp.Extra
{
	[Serializable()]
	public class InMemoryKeyStore : KeyStore
	{
		public InMemoryKeyStore() : base()
		{
		}
	}
}

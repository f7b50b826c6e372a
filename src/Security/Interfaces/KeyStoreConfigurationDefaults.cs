using System;

namespace Security.Interfaces
{
	/// <summary>
	/// Defaults of key store configurations.
	/// </summary>
	public static class KeyStoreConfigurationDefaults
	{
		/// <summary>
		/// The key store implementation a configuration uses unless it names another: the managed
		/// elliptic curve key store.
		/// </summary>
		public static Type DefaultImplementation => typeof(global::Security.KeyStores.Managed.ECManagedKeyStore);
	}
}

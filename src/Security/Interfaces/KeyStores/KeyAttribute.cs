namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Kinds of data a key store keeps beside a key; the value is the attribute number stored in
	/// the catalog.
	/// </summary>
	public enum KeyAttribute
	{
		/// <summary>
		/// The encoded certificate issued for the key.
		/// </summary>
		Certificate = 1,
	}
}

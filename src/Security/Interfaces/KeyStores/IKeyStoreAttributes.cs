namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Data kept beside a key, such as its certificate.
	/// </summary>
	public interface IKeyStoreAttributes
	{
		byte[] GetKeyAttribute(Key key, KeyAttribute attr);

		void SetKeyAttribute(Key key, KeyAttribute attr, byte[] value);
	}
}

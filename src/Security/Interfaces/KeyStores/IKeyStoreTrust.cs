namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Trust marks on keys.
	/// </summary>
	public interface IKeyStoreTrust
	{
		bool IsTrusted(Key key);

		void SetTrusted(Key key, bool trusted);
	}
}

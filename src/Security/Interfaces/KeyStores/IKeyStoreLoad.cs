namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Opening, importing, exporting, saving and deleting keys.
	/// </summary>
	public interface IKeyStoreLoad
	{
		Key Open(byte[] keyid);

		Key OpenStatic(string label);

		Key LoadKey(object argument);

		Key Import(Key hkey);

		byte[] Export(Key key, object format);

		void Delete(Key key);

		void Save(Key key, string label);

		void SetExportable(Key key, bool exportable);

		bool IsExportable(Key key);

		bool IsPersisted(Key key);

		bool HasLabel(Key key, string label);

		void RemoveLabel(Key key, string label);
	}
}

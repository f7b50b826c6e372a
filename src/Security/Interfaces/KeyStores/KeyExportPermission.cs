namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Whether a key may leave its key store; it is settled once, from Undetermined.
	/// </summary>
	public enum KeyExportPermission
	{
		Undetermined,
		Allowed,
		NotAllowed,
	}
}

namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Marks a key store that reports diagnostics.
	/// </summary>
	public interface IKeyStoreDiagnostics
	{
	}
}

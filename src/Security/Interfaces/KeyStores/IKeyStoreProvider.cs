using System;

namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// An open key store, known by its label, that hands out its operation interfaces as
	/// services.
	/// </summary>
	public interface IKeyStoreProvider : IServiceProvider, IDisposable
	{
		string Label { get; }
	}
}

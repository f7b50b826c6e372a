using System;

namespace Security.Interfaces.Factory
{
	/// <summary>
	/// Builds the client proxy and server stub types that carry a key store service interface
	/// over a remote principal terminal.
	/// </summary>
	public interface IKeyStoreSerializationCodeGenerator
	{
		Type GetProxy(Type iftype);

		Type GetStub(Type iftype);
	}
}

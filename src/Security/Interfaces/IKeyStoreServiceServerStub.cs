using Security.Serialization;

namespace Security.Interfaces
{
	/// <summary>
	/// Server side of a remote key store service: runs a request against the local key store.
	/// </summary>
	public interface IKeyStoreServiceServerStub
	{
		ServiceResponse Transact(ServiceRequest request);
	}
}

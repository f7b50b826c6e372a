using Security.Interfaces;
using System;

namespace Security.Serialization
{
	/// <summary>
	/// Base for store service interface implementations. 
	/// </summary>
	public abstract class KeyStoreServiceServerStub : IKeyStoreServiceServerStub
	{
		protected readonly IServiceProvider _target;
		/// <summary>
		/// CreateStub builds stubs through Activator with a single IServiceProvider argument, so
		/// subclasses must keep this constructor.
		/// </summary>
		public KeyStoreServiceServerStub(IServiceProvider target)
		{
			_target = target;
		}
		/// <summary>
		/// Return server response for given request.
		/// </summary>
		/// <param name="request">Request for the operation</param>
		public abstract ServiceResponse Transact(ServiceRequest request);
		/// <summary>
		/// Initialize response.
		/// </summary>
		protected ServiceResponse PrepareResponse(ServiceRequest request)
		{
			// The interface type and method name are copied from the request, but the handle is
			// not.
			ServiceResponse response = new ServiceResponse();
			response.InterfaceType = request.InterfaceType;
			response.MethodName = request.MethodName;
			return response;
		}
	}
}

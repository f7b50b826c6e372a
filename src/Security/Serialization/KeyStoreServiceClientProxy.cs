/*
 * Base for client proxies: each request is stamped with an interface type, a method name and the
 * handle given at construction, then passed to the terminal, whose reply is cast to
 * ServiceResponse.
 */
using Security.Interfaces;
using System;

namespace Security.Serialization
{
	/// <summary>
	/// A base class for key store service client proxies. 
	/// </summary>
	public abstract class KeyStoreServiceClientProxy
	{
		private readonly IRemotePrincipalTerminal _terminal;
		private readonly string _handle;
		public KeyStoreServiceClientProxy(IRemotePrincipalTerminal terminal, string handle)
		{
			_terminal = terminal;
			_handle = handle;
		}
		protected ServiceRequest CreateRequest(Type itf, string methodname)
		{
			ServiceRequest request = new ServiceRequest();
			request.InterfaceType = itf;
			request.MethodName = methodname;
			request.Handle = _handle;
			return request;
		}
		protected ServiceResponse Transact(ServiceRequest request)
		{
			return (ServiceResponse)_terminal.Transact(request);
		}
	}
}

/*
 * Dispatches IDSASigner calls from a ServiceRequest to the implementation found in the service
 * provider. Arguments are read and results written in the order ProxyForIDSASigner uses.
 */
#nullable enable
using Common;

namespace Security.Serialization.Stubs
{
	using Security.Interfaces.KeyStores;
	using System;

	public class StubForIDSASigner : KeyStoreServiceServerStub
	{
		public StubForIDSASigner(IServiceProvider target) : base(target)
		{
		}

		public override ServiceResponse Transact(ServiceRequest request)
		{
			var target = _target.GetService<IDSASigner>();
			ServiceResponse response = PrepareResponse(request);

			switch (request.MethodName)
			{
				case "DSASign":
					{
						byte[] m = request.Get<byte[]>();
						Key key = request.Get<Key>();
						byte[] rout; byte[] sout;
						target.DSASign(m, key, out rout, out sout);
						// r is set before s because the proxy reads the two outputs back in that
						// order.
						response.Set(rout);
						response.Set(sout);
						break;
					}
				case "DSAVerify":
					{
						byte[] m = request.Get<byte[]>();
						Key key = request.Get<Key>();
						byte[] rin = request.Get<byte[]>();
						byte[] sin = request.Get<byte[]>();
						bool rvalue = target.DSAVerify(m, key, rin, sin);
						response.Set(rvalue);
						break;
					}
			}

			return response;
		}
	}
}

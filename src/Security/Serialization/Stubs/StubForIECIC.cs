/*
 * Dispatches IECIC certificate calls. The IECIC implementation is taken from the service provider,
 * and arguments are read from the request in the order ProxyForIECIC writes them. Each result is
 * appended to the response, where the proxy reads it back.
 */
#nullable enable
using Common;

namespace Security.Serialization.Stubs
{
	using Security.Interfaces.KeyStores;
	using System;

	public class StubForIECIC : KeyStoreServiceServerStub
	{
		public StubForIECIC(IServiceProvider target) : base(target)
		{
		}

		public override ServiceResponse Transact(ServiceRequest request)
		{
			var target = _target.GetService<IECIC>();
			ServiceResponse response = PrepareResponse(request);

			switch (request.MethodName)
			{
				case "LoadCertificate":
					{
						// Reads the issuer key first, then gamma and data as byte arrays, matching
						// the proxy's Set order.
						Key issuer = request.Get<Key>();
						byte[] gamma = request.Get<byte[]>();
						byte[] data = request.Get<byte[]>();
						Key rvalue=target.LoadCertificate(issuer, gamma, data);
						response.Set(rvalue);
						break;
					}
				case "BeginCertificate":
					{
						Key cckey = request.Get<Key>();
						Key gamma, k;
						target.BeginCertificate(cckey, out gamma, out k);
						// gamma comes before k because the proxy assigns its out parameters from
						// the response in this order; swapping these lines would swap the two
						// keys.
						response.Set(gamma);
						response.Set(k);
						break;
					}
				case "IssueCertificate":
					{
						byte[] data = request.Get<byte[]>();
						Key k = request.Get<Key>();
						Key cakey = request.Get<Key>();
						byte[] rvalue=target.IssueCertificate(data, k, cakey);
						response.Set(rvalue);
						break;
					}
				case "ReceiveCertificate":
					{
						byte[] data = request.Get<byte[]>();
						Key cckey = request.Get<Key>();
						byte[] s = request.Get<byte[]>();
						Key rvalue = target.ReceiveCertificate(data, cckey, s);
						response.Set(rvalue);
						break;
					}
				case "AcceptCertificate":
					{
						byte[] data = request.Get<byte[]>();
						Key key = request.Get<Key>();
						byte[] rvalue = target.AcceptCertificate(data, key);
						response.Set(rvalue);
						break;
					}
				case "VerifySignature":
					{
						byte[] data = request.Get<byte[]>();
						Key key = request.Get<Key>();
						byte[] signature = request.Get<byte[]>();
						bool rvalue= target.VerifySignature(data, key, signature);
						response.Set(rvalue);
						break;
					}
			}

			return response;
		}
	}
}

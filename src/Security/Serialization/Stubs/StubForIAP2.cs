/*
 * Server-side dispatcher for IAP2 calls. It takes the IAP2 implementation from the service
 * provider and reads the request's arguments, chosen by method name, in the order ProxyForIAP2
 * wrote them. It then calls the implementation and appends its single result to the response.
 */
#nullable enable
using Common;

namespace Security.Serialization.Stubs
{
	using Security.Interfaces.KeyStores;
	using System;

	public class StubForIAP2 : KeyStoreServiceServerStub
	{
		public StubForIAP2(IServiceProvider target) : base(target)
		{
		}

		public override ServiceResponse Transact(ServiceRequest request)
		{
			var target = _target.GetService<IAP2>();
			ServiceResponse response = PrepareResponse(request);

			switch (request.MethodName)
			{
				case "CreateChallenge":
					{
						// Get removes from the front of the element list, so these reads must
						// follow the proxy's R1, C, data, R2 order exactly.
						Key R1 = request.Get<Key>();
						Key C = request.Get<Key>();
						byte[] data = request.Get<byte[]>();
						Key R2 = request.Get<Key>();
						byte[] rvalue = target.CreateChallenge(R1, C, data, R2);
						response.Set(rvalue);
						break;
					}
				case "VerifyChallenge":
					{
						Key R1 = request.Get<Key>();
						Key R2 = request.Get<Key>();
						Key C = request.Get<Key>();
						byte[] data = request.Get<byte[]>();
						byte[] s2 = request.Get<byte[]>();
						bool rvalue = target.VerifyChallenge(R1, R2, C, data, s2);
						response.Set(rvalue);
						break;
					}
				case "CreateResponse":
					{
						Key R1 = request.Get<Key>();
						Key R2 = request.Get<Key>();
						Key C = request.Get<Key>();
						byte[] data = request.Get<byte[]>();
						byte[] s2 = request.Get<byte[]>();
						byte[] rvalue = target.CreateResponse(R1, R2, C, data, s2);
						response.Set(rvalue);
						break;
					}
				// Six values are read here, one more than in VerifyChallenge and CreateResponse,
				// because the proxy also sends S3 last.
				case "VerifyResponse":
					{
						Key R1 = request.Get<Key>();
						Key R2 = request.Get<Key>();
						Key C = request.Get<Key>();
						byte[] data = request.Get<byte[]>();
						byte[] s2 = request.Get<byte[]>();
						byte[] S3 = request.Get<byte[]>();
						bool rvalue = target.VerifyResponse(R1, R2, C, data, s2, S3);
						response.Set(rvalue);
						break;
					}
			}

			return response;
		}
	}
}

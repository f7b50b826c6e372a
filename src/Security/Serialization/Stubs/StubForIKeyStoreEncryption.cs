/*
 * Dispatches IKeyStoreEncryption calls from a request to the implementation found in the service
 * provider and appends the results to the response.
 */
#nullable enable
using Common;

namespace Security.Serialization.Stubs
{
	using Security.Interfaces.KeyStores;
	using System;

	public class StubForIKeyStoreEncryption : KeyStoreServiceServerStub
	{
		public StubForIKeyStoreEncryption(IServiceProvider target) : base(target)
		{
		}

		public override ServiceResponse Transact(ServiceRequest request)
		{
			var target = _target.GetService<IKeyStoreEncryption>();
			ServiceResponse response = PrepareResponse(request);

			switch (request.MethodName)
			{
				case "EncryptKey":
					{
						Key key = request.Get<Key>();
						Key enckey = request.Get<Key>();
						byte[] bout, cout;
						target.EncryptKey(key, enckey, out bout, out cout);
						// EncryptKey's two outputs go out as b then c, the same order in which
						// DecryptKey reads its two byte arrays after the key.
						response.Set(bout);
						response.Set(cout);
						break;
					}
				case "DecryptKey":
					{
						Key enckey = request.Get<Key>();
						byte[] b = request.Get<byte[]>();
						byte[] c = request.Get<byte[]>();
						Key key = target.DecryptKey(enckey, b, c);
						response.Set(key);
						break;
					}
			}

			return response;
		}
	}
}

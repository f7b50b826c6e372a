/*
 * Dispatches IKeyStoreSecret calls from a request to the implementation found in the service
 * provider, appending each returned key or byte array to the response.
 */
#nullable enable
using Common;
using Security.Tickets;

namespace Security.Serialization.Stubs
{
	using Security.Interfaces.KeyStores;
	using System;

	public class StubForIKeyStoreSecret : KeyStoreServiceServerStub
	{
		public StubForIKeyStoreSecret(IServiceProvider target) : base(target)
		{
		}

		public override ServiceResponse Transact(ServiceRequest request)
		{
			var target = _target.GetService<IKeyStoreSecret>();
			ServiceResponse response = PrepareResponse(request);

			switch (request.MethodName)
			{
				case "CreateEphemeral":
					{
						// CreateEphemeral takes no arguments, so nothing is read from the request
						// before the call.
						Key key = target.CreateEphemeral();
						response.Set(key);
						break;
					}
				case "CreateStatic":
					{
						string label = request.Get<string>();
						Key key = target.CreateStatic(label);
						response.Set(key);
						break;
					}
				case "CalculateSecret":
					{
						// ekey is read before pkey and passed in that order, matching the order in
						// which they were set on the request.
						Key ekey = request.Get<Key>();
						Key pkey = request.Get<Key>();
						Key key = target.CalculateSecret(ekey, pkey);
						response.Set(key);
						break;
					}
				case "DeriveSessionKey":
					{
						Key key = request.Get<Key>();
						byte[] contextData = request.Get<byte[]>();
						byte[] rvalue = target.DeriveSessionKey(key, contextData);
						response.Set(rvalue);
						break;
					}
			}

			return response;
		}
	}
}

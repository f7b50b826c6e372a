/*
 * Dispatches IKeyStoreAttributes get and set calls from a request to the implementation found in
 * the service provider.
 */
#nullable enable
using Common;

namespace Security.Serialization.Stubs
{
	using Security.Interfaces.KeyStores;
	using System;

	public class StubForIKeyStoreAttributes : KeyStoreServiceServerStub
	{
		public StubForIKeyStoreAttributes(IServiceProvider target) : base(target)
		{
		}

		public override ServiceResponse Transact(ServiceRequest request)
		{
			var target = _target.GetService<IKeyStoreAttributes>();
			ServiceResponse response = PrepareResponse(request);

			switch (request.MethodName)
			{
				case "GetKeyAttribute":
					{
						Key key = request.Get<Key>();
						KeyAttribute attr = request.Get<KeyAttribute>();
						// The attribute value returns as a byte array; if it is null, the
						// serializer writes a BER NULL for it.
						byte[] value = target.GetKeyAttribute(key, attr);
						response.Set(value);
						break;
					}
				case "SetKeyAttribute":
					{
						Key key = request.Get<Key>();
						KeyAttribute attr = request.Get<KeyAttribute>();
						byte[] value = request.Get<byte[]>();
						// SetKeyAttribute has no return value, so the response carries no
						// elements.
						target.SetKeyAttribute(key, attr, value);
						break;
					}
			}

			return response;
		}
	}
}

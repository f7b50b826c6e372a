/*
 * Dispatches IKeyStoreInfo queries to the implementation found in the service provider and returns
 * each result as a single response element.
 */
#nullable enable
using Common;

namespace Security.Serialization.Stubs
{
	using Security.Interfaces.KeyStores;
	using System;

	public class StubForIKeyStoreInfo : KeyStoreServiceServerStub
	{
		public StubForIKeyStoreInfo(IServiceProvider target) : base(target)
		{
		}

		public override ServiceResponse Transact(ServiceRequest request)
		{
			var target = _target.GetService<IKeyStoreInfo>();
			ServiceResponse response = PrepareResponse(request);

			switch (request.MethodName)
			{
				case "GetKeyInfos":
					{
						// No arguments are read for this method. The whole array is set as one
						// element, and ServiceMessage.Get can rebuild a typed array from the list
						// form the serializer produces for collections.
						KeyInfo[] rvalue = target.GetKeyInfos();
						response.Set(rvalue);
						break;
					}
				case "GetKeyInfo":
					{
						Key key = request.Get<Key>();
						KeyInfo rvalue = target.GetKeyInfo(key);
						response.Set(rvalue);
						break;
					}
				case "GetKeysWithAttribute":
					{
						KeyAttribute attribute = request.Get<KeyAttribute>();
						Key[] rvalue = target.GetKeysWithAttribute(attribute);
						response.Set(rvalue);
						break;
					}
			}

			return response;
		}
	}
}

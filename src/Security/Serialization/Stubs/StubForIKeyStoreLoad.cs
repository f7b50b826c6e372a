/*
 * Dispatches IKeyStoreLoad calls for opening, loading, importing, exporting, deleting and saving
 * keys, and for their exportable flag and labels. Each case reads its arguments from the request
 * in order and calls the implementation found in the service provider. Except for the void
 * methods, it then appends one result to the response.
 */
#nullable enable
using Common;
using Security.Tickets;

namespace Security.Serialization.Stubs
{
	using Security.Interfaces.KeyStores;
	using System;

	public class StubForIKeyStoreLoad : KeyStoreServiceServerStub
	{
		public StubForIKeyStoreLoad(IServiceProvider target) : base(target)
		{
		}

		public override ServiceResponse Transact(ServiceRequest request)
		{
			var target = _target.GetService<IKeyStoreLoad>();
			ServiceResponse response = PrepareResponse(request);

			switch (request.MethodName)
			{
				case "Open":
					{
						byte[] keyid = request.Get<byte[]>();
						Key key = target.Open(keyid);
						response.Set(key);
						break;
					}
				case "OpenStatic":
					{
						string label = request.Get<string>();
						Key rootkey = target.OpenStatic(label);
						response.Set(rootkey);
						break;
					}
				case "LoadKey":
					{
						// Get<object> accepts any element, so option arrives in whatever form the
						// serializer produced, such as a string, long, byte array, Key or list, or
						// null.
						object option = request.Get<object>();
						Key key = target.LoadKey(option);
						response.Set(key);
						break;
					}
				case "Import":
					{
						Key akey = request.Get<Key>();
						Key importkey = target.Import(akey);
						response.Set(importkey);
						break;
					}
				case "Export":
					{
						Key key = request.Get<Key>();
						object option = request.Get<object>();
						byte[] b = target.Export(key, option);
						response.Set(b);
						break;
					}
				case "Delete":
					{
						Key key = request.Get<Key>();
						target.Delete(key);
						// Delete, Save, SetExportable and RemoveLabel return nothing, so their
						// responses carry no elements.
						break;
					}
				case "Save":
					{
						Key key = request.Get<Key>();
						string label = request.Get<string>();
						target.Save(key, label);
						break;
					}
				case "SetExportable":
					{
						Key key = request.Get<Key>();
						// A BOOLEAN element is read as bool, and a NULL element reads as false
						// through Get's default value.
						bool exportable = request.Get<bool>();
						target.SetExportable(key, exportable);
						break;
					}
				case "IsExportable":
					{
						Key key = request.Get<Key>();
						bool rvalue = target.IsExportable(key);
						response.Set(rvalue);
						break;
					}
				case "IsPersisted":
					{
						Key key = request.Get<Key>();
						bool rvalue = target.IsPersisted(key);
						response.Set(rvalue);
						break;
					}
				case "HasLabel":
					{
						Key key = request.Get<Key>();
						string label = request.Get<string>();
						bool rvalue = target.HasLabel(key, label);
						response.Set(rvalue);
						break;
					}
				case "RemoveLabel":
					{
						Key key = request.Get<Key>();
						string label = request.Get<string>();
						target.RemoveLabel(key, label);
						break;
					}
				default:
					// Unknown method names end the call with NotSupportedException rather than an
					// empty response.
					throw new NotSupportedException("E4084-01: stub method " + request.MethodName + " was not supported.");
			}

			return response;
		}
	}
}

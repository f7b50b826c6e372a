/*
 * Forwards the key loading, storage, export and label operations of IKeyStoreLoad to a remote key
 * store. Every method follows one pattern. CreateRequest names the interface and the method as a
 * string, and Set appends the arguments in parameter order. Transact sends the request and returns
 * the response, and Get reads back the return value. Methods that return nothing still call
 * Transact, so the remote operation has been carried out before they return.
 */
using Security.Interfaces;
using Security.Interfaces.KeyStores;

namespace Security.Serialization.Proxies
{
    using Exceptions;

    public class ProxyForIKeyStoreLoad : KeyStoreServiceClientProxy, IKeyStoreLoad
    {
		public ProxyForIKeyStoreLoad(IRemotePrincipalTerminal terminal, string handle):base(terminal,handle)
        {
        }

        public Key Open(byte[] keyid)
        {
            var request = CreateRequest(typeof(IKeyStoreLoad), "Open");
            request.Set(keyid);

            var response = Transact(request);
            Key retv = response.Get<Key>();
            return retv;
        }

        public Key OpenStatic(string label)
        {
            var request = CreateRequest(typeof(IKeyStoreLoad), "OpenStatic");
            request.Set(label);

            var response = Transact(request);
            Key retv = response.Get<Key>();
            return retv;
        }

        public Key LoadKey(object argument)
        {
            var request = CreateRequest(typeof(IKeyStoreLoad), "LoadKey");
            // argument is passed on as an object without any checking in this proxy; format in
            // Export is handled the same way.
            request.Set(argument);

            var response = Transact(request);
            Key retv = response.Get<Key>();
            return retv;
        }

        public Key Import(Key hkey)
        {
            var request = CreateRequest(typeof(IKeyStoreLoad), "Import");
            request.Set(hkey);

            var response = Transact(request);
            Key retv = response.Get<Key>();
            return retv;
        }

        public byte[] Export(Key key, object format)
        {
            var request = CreateRequest(typeof(IKeyStoreLoad), "Export");
            request.Set(key);
            // Arguments are positional: key is set before format, matching the parameter order of
            // Export.
            request.Set(format);

            var response = Transact(request);
            byte[] retv = response.Get<byte[]>();
            return retv;
        }

        public void Delete(Key key)
        {
            var request = CreateRequest(typeof(IKeyStoreLoad), "Delete");
            request.Set(key);

            var response = Transact(request);
            // The response is not inspected; Delete only needs Transact to complete.
            return;
        }

        public void Save(Key key, string label)
        {
            var request = CreateRequest(typeof(IKeyStoreLoad), "Save");
            request.Set(key);
            request.Set(label);

            var response = Transact(request);
            return;
        }

        public void SetExportable(Key key, bool exportable)
        {
            var request = CreateRequest(typeof(IKeyStoreLoad), "SetExportable");
            request.Set(key);
            // The bool is cast to object so the object overload of Set is used, as with the enum
            // values in the other proxies.
            request.Set((object)exportable);

            var response = Transact(request);
            return;
        }

        public bool IsExportable(Key key)
        {
            var request = CreateRequest(typeof(IKeyStoreLoad), "IsExportable");
            request.Set(key);

            var response = Transact(request);
            // Get<bool> reads the single result; IsPersisted and HasLabel read theirs the same
            // way.
            bool retv = response.Get<bool>();
            return retv;
        }

        public bool IsPersisted(Key key)
        {
            var request = CreateRequest(typeof(IKeyStoreLoad), "IsPersisted");
            request.Set(key);

            var response = Transact(request);
            bool retv = response.Get<bool>();
            return retv;
        }

        public bool HasLabel(Key key, string label)
        {
            var request = CreateRequest(typeof(IKeyStoreLoad), "HasLabel");
            request.Set(key);
            // key is set before label; RemoveLabel sends the same pair in the same order.
            request.Set(label);

            var response = Transact(request);
            bool retv = response.Get<bool>();
            return retv;
        }

        public void RemoveLabel(Key key, string label)
        {
            var request = CreateRequest(typeof(IKeyStoreLoad), "RemoveLabel");
            request.Set(key);
            request.Set(label);

            var response = Transact(request);
            return;
        }
	}
}

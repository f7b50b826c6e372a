/*
 * Client-side implementation of IKeyStoreAttributes that forwards each call to a remote key store.
 * It names the interface and method in a request, adds the arguments in order, sends it with
 * Transact and reads any result back from the response.
 */
using Security.Interfaces;
using Security.Interfaces.KeyStores;

namespace Security.Serialization.Proxies
{
    using Exceptions;

    public class ProxyForIKeyStoreAttributes : KeyStoreServiceClientProxy, IKeyStoreAttributes
    {
		public ProxyForIKeyStoreAttributes(IRemotePrincipalTerminal terminal, string handle):base(terminal,handle)
        {
        }

        public byte[] GetKeyAttribute(Key key, KeyAttribute attr)
        {
            var request = CreateRequest(typeof(IKeyStoreAttributes), "GetKeyAttribute");
            request.Set(key);
            // Casting the enum to object makes the Set overload that takes object handle it.
            request.Set((object)attr);

            var response = Transact(request);
            byte[] retv = response.Get<byte[]>();
            return retv;
        }

        public void SetKeyAttribute(Key key, KeyAttribute attr, byte[] value)
        {
            var request = CreateRequest(typeof(IKeyStoreAttributes), "SetKeyAttribute");
            request.Set(key);
            request.Set((object)attr);
            request.Set(value);

            // The response carries no value here; the call is made for its remote effect once
            // Transact returns.
            var response = Transact(request);
            return;
        }
	}
}

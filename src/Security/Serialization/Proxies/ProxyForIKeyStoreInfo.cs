/*
 * Forwards IKeyStoreInfo queries to a remote key store. Each method sends a request naming the
 * interface and method with its arguments in order, then reads one typed result from the response.
 */
using Security.Interfaces;
using Security.Interfaces.KeyStores;

namespace Security.Serialization.Proxies
{
    using Exceptions;

    public class ProxyForIKeyStoreInfo : KeyStoreServiceClientProxy, IKeyStoreInfo
    {
		public ProxyForIKeyStoreInfo(IRemotePrincipalTerminal terminal, string handle):base(terminal,handle)
        {
        }

        public KeyInfo[] GetKeyInfos()
        {
            // No arguments are set; the request carries only the interface and the method name.
            var request = CreateRequest(typeof(IKeyStoreInfo), "GetKeyInfos");

            var response = Transact(request);
            KeyInfo[] retv = response.Get<KeyInfo[]>();
            return retv;
        }

        public KeyInfo GetKeyInfo(Key key)
        {
            var request = CreateRequest(typeof(IKeyStoreInfo), "GetKeyInfo");
            request.Set(key);

            var response = Transact(request);
            KeyInfo retv = response.Get<KeyInfo>();
            return retv;
        }

        public Key[] GetKeysWithAttribute(KeyAttribute attr)
        {
            var request = CreateRequest(typeof(IKeyStoreInfo), "GetKeysWithAttribute");
            // The enum is boxed to object before Set, as in the attribute proxy.
            request.Set((object)attr);

            var response = Transact(request);
            Key[] retv = response.Get<Key[]>();
            return retv;
        }
	}
}

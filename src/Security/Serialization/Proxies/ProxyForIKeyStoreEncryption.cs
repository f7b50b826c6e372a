/*
 * Forwards IKeyStoreEncryption calls to a remote key store through requests built by the base
 * proxy. Out parameters and return values are filled from values read from the response.
 */
using Security.Interfaces;
using Security.Interfaces.KeyStores;

namespace Security.Serialization.Proxies
{
    using Exceptions;

    public class ProxyForIKeyStoreEncryption : KeyStoreServiceClientProxy, IKeyStoreEncryption
    {
		public ProxyForIKeyStoreEncryption(IRemotePrincipalTerminal terminal, string handle):base(terminal,handle)
        {
        }

        public void EncryptKey(Key x, Key a, out byte[] r, out byte[] c)
        {
            var request = CreateRequest(typeof(IKeyStoreEncryption), "EncryptKey");
            request.Set(x);
            request.Set(a);

            var response = Transact(request);
            // The two arrays are read in a fixed order, r then c. DecryptKey sends them back in
            // that same order after a.
            r = response.Get<byte[]>();
            c = response.Get<byte[]>();
        }

        public Key DecryptKey(Key a, byte[] r, byte[] c)
        {
            var request = CreateRequest(typeof(IKeyStoreEncryption), "DecryptKey");
            request.Set(a);
            request.Set(r);
            request.Set(c);

            var response = Transact(request);
            Key retv = response.Get<Key>();
            return retv;
        }
	}
}

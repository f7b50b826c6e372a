/*
 * Forwards IKeyStoreSecret calls to a remote key store: creating keys, computing a shared secret
 * and deriving session keys. Arguments are sent in parameter order, and one result is read from
 * each response.
 */
using Security.Interfaces;
using Security.Interfaces.KeyStores;

namespace Security.Serialization.Proxies
{
    using Exceptions;

    public class ProxyForIKeyStoreSecret : KeyStoreServiceClientProxy, IKeyStoreSecret
    {
		public ProxyForIKeyStoreSecret(IRemotePrincipalTerminal terminal, string handle):base(terminal,handle) { }

        public Key CreateEphemeral()
        {
            // No arguments are set, so the request names only the interface and method; the
            // returned Key comes from the remote store.
            var request = CreateRequest(typeof(IKeyStoreSecret), "CreateEphemeral");
            var response = Transact(request);
            Key retv = response.Get<Key>();
            return retv;
        }

        public Key CreateStatic(string label)
        {
            var request = CreateRequest(typeof(IKeyStoreSecret), "CreateStatic");
            request.Set(label);
            var response = Transact(request);
            Key retv = response.Get<Key>();
            return retv;
        }

        public Key CalculateSecret(Key self, Key peer)
        {
            var request = CreateRequest(typeof(IKeyStoreSecret), "CalculateSecret");
            request.Set(self);
            // self is set before peer, matching the parameter order of CalculateSecret.
            request.Set(peer);
            var response = Transact(request);
            Key retv = response.Get<Key>();
            return retv;
        }

        public byte[] DeriveSessionKey(Key seph, byte[] tweak)
        {
            var request = CreateRequest(typeof(IKeyStoreSecret), "DeriveSessionKey");
            request.Set(seph);
            // The derived session key comes back as raw bytes rather than as a Key.
            request.Set(tweak);
            var response = Transact(request);
            byte[] retv = response.Get<byte[]>();
            return retv;
        }
	}
}

/*
 * Forwards the IPasswordStore activation, verification and decryption operations to a remote key
 * store. Each method places its arguments into the request in parameter order and calls Transact.
 * It then fills the out parameters or return value from the response in a fixed order. Where two
 * out arrays are returned, r is read before s. No value is checked or changed in this proxy.
 */
using Security.Interfaces;
using Security.Interfaces.KeyStores;

namespace Security.Serialization.Proxies
{
    using Exceptions;

    public class ProxyForIPasswordStore : KeyStoreServiceClientProxy, IPasswordStore
    {
		public ProxyForIPasswordStore(IRemotePrincipalTerminal terminal, string handle):base(terminal,handle) { }

        public void BeginPasswordActivation(byte[] ph1, Key c, Key seph, out byte[] r, out byte[] s)
        {
            var request = CreateRequest(typeof(IPasswordStore), "BeginPasswordActivation");
            request.Set(ph1);
            request.Set(c);
            request.Set(seph);
            var response = Transact(request);
            // The first array read becomes r and the second becomes s; swapping these Get calls
            // would swap the outputs.
            r = response.Get<byte[]>();
            s = response.Get<byte[]>();
        }

        public Key DecryptPasswordActivation(Key c, Key seph, byte[] c1, byte[] c2)
        {
            var request = CreateRequest(typeof(IPasswordStore), "DecryptPasswordActivation");
            request.Set(c);
            request.Set(seph);
            request.Set(c1);
            // c1 and c2 follow c and seph; Decrypt sends key, c1 and c2 the same way.
            request.Set(c2);
            var response = Transact(request);
            Key retv = response.Get<Key>();
            return retv;
        }

        public void ContinuePasswordActivation(byte[] ph1, Key c, Key seph, string ac, out byte[] r)
        {
            var request = CreateRequest(typeof(IPasswordStore), "ContinuePasswordActivation");
            request.Set(ph1);
            request.Set(c);
            request.Set(seph);
            // ac is sent after the three inputs shared with BeginPasswordActivation, and only one
            // array comes back, as r.
            request.Set(ac);
            var response = Transact(request);
            r = response.Get<byte[]>();
        }

        public bool VerifyPasswordActivation(Key c, Key key, Key seph, string ac, byte[] ver)
        {
            var request = CreateRequest(typeof(IPasswordStore), "VerifyPasswordActivation");
            request.Set(c);
            request.Set(key);
            request.Set(seph);
            request.Set(ac);
            // Five arguments go out in parameter order, and a single bool comes back.
            request.Set(ver);
            var response = Transact(request);
            bool retv = response.Get<bool>();
            return retv;
        }

        public Key Decrypt(Key key, byte[] c1, byte[] c2)
        {
            var request = CreateRequest(typeof(IPasswordStore), "Decrypt");
            request.Set(key);
            request.Set(c1);
            request.Set(c2);
            var response = Transact(request);
            Key retv = response.Get<Key>();
            return retv;
        }

        public void CreatePasswordVerifier(byte[] ph1, Key c, Key seph, out byte[] r, out byte[] s)
        {
            var request = CreateRequest(typeof(IPasswordStore), "CreatePasswordVerifier");
            request.Set(ph1);
            request.Set(c);
            request.Set(seph);
            var response = Transact(request);
            r = response.Get<byte[]>();
            s = response.Get<byte[]>();
        }

        public bool VerifyPasswordLogin(Key c, Key key, byte[] r, byte[] s)
        {
            var request = CreateRequest(typeof(IPasswordStore), "VerifyPasswordLogin");
            request.Set(c);
            request.Set(key);
            request.Set(r);
            // r and s are sent in the same order in which CreatePasswordVerifier reads them.
            request.Set(s);
            var response = Transact(request);
            bool retv = response.Get<bool>();
            return retv;
        }

        public Key ComputePasswordVerificationKey(Key c, byte[] ph1)
        {
            var request = CreateRequest(typeof(IPasswordStore), "ComputePasswordVerificationKey");
            request.Set(c);
            // c is set before ph1 here, following this method's parameter order, which is the
            // reverse of the other methods that take both.
            request.Set(ph1);
            var response = Transact(request);
            Key retv = response.Get<Key>();
            return retv;
        }
	}
}

/*
 * Client-side proxy for IECIC. Every method writes its arguments into a ServiceRequest in
 * parameter order, runs it through Transact and reads the result back with Get. StubForIECIC reads
 * the same arguments in the same order, so both sides must change together.
 */
#nullable enable
namespace Security.Serialization.Proxies
{
	using Security.Interfaces;
	using Security.Interfaces.KeyStores;

	public class ProxyForIECIC : KeyStoreServiceClientProxy, IECIC, IKeyStoreService
    {
		public ProxyForIECIC(IRemotePrincipalTerminal terminal, string handle) : base(terminal, handle) { }

		/// <summary>
		/// gamma and data go out as octet strings after the issuer key, and the response carries
		/// one Key element.
		/// </summary>
		public Key LoadCertificate(Key issuer, byte[] gamma, byte[] data)
		{
			var request = CreateRequest(typeof(IECIC), "LoadCertificate");
			request.Set(issuer);
			request.Set(gamma);
			request.Set(data);
			var response = Transact(request);
			return response.Get<Key>();
		}

		/// <summary>
		/// Only cckey is sent. gamma and k return as two response elements, read in the order the
		/// stub sets them, gamma first.
		/// </summary>
		public void BeginCertificate(Key cckey, out Key gamma, out Key k)
		{
			var request = CreateRequest(typeof(IECIC), "BeginCertificate");
			request.Set(cckey);
			var response = Transact(request);
			gamma = response.Get<Key>();
			k = response.Get<Key>();
		}

		public byte[] IssueCertificate(byte[] data, Key k, Key cakey)
		{
			var request = CreateRequest(typeof(IECIC), "IssueCertificate");
			request.Set(data);
			request.Set(k);
			request.Set(cakey);
			var response = Transact(request);
			return response.Get<byte[]>();
		}

		public Key ReceiveCertificate(byte[] data, Key cckey, byte[] s)
		{
			var request = CreateRequest(typeof(IECIC), "ReceiveCertificate");
			request.Set(data);
			request.Set(cckey);
			request.Set(s);
			var response = Transact(request);
			return response.Get<Key>();
		}

		public byte[] AcceptCertificate(byte[] data, Key key)
		{
			var request = CreateRequest(typeof(IECIC), "AcceptCertificate");
			request.Set(data);
			request.Set(key);
			var response = Transact(request);
			return response.Get<byte[]>();
		}

		public bool VerifySignature(byte[] data, Key key, byte[] signature)
		{
			var request = CreateRequest(typeof(IECIC), "VerifySignature");
			request.Set(data);
			request.Set(key);
			request.Set(signature);
			var response = Transact(request);
			return response.Get<bool>();
		}
	}
}

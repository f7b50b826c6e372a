/*
 * Client-side proxy for IDSASigner that sends each call as a ServiceRequest and reads its results
 * from the response in order.
 */
#nullable enable
namespace Security.Serialization.Proxies
{
	using Security.Interfaces;
	using Security.Interfaces.KeyStores;

	public class ProxyForIDSASigner : KeyStoreServiceClientProxy, IDSASigner, IKeyStoreService
	{
		public ProxyForIDSASigner(IRemotePrincipalTerminal terminal, string handle) : base(terminal, handle) { }

		/// <summary>
		/// The two outputs come back as consecutive response elements, r then s, matching the order
		/// StubForIDSASigner sets them.
		/// </summary>
		public void DSASign(byte[] m, Key key, out byte[] rout, out byte[] sout)
		{
			var request = CreateRequest(typeof(IDSASigner), "DSASign");
			request.Set(m);
			request.Set(key);
			var response = Transact(request);
			rout = response.Get<byte[]>();
			sout = response.Get<byte[]>();
		}

		public bool DSAVerify(byte[] m, Key key, byte[] rin, byte[] sin)
		{
			var request = CreateRequest(typeof(IDSASigner), "DSAVerify");
			request.Set(m);
			request.Set(key);
			request.Set(rin);
			request.Set(sin);
			var response = Transact(request);
			return response.Get<bool>();
		}
	}
}

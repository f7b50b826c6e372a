/*
 * Client-side proxy for IAP2. Each method packs its arguments into a ServiceRequest in parameter
 * order, passes it to Transact and reads the single result back from the response. StubForIAP2
 * reads the arguments with Get in the same order, so the Set calls here and the Get calls there
 * must stay aligned.
 */
#nullable enable
namespace Security.Serialization.Proxies
{
	using Security.Interfaces;
	using Security.Interfaces.KeyStores;

	public class ProxyForIAP2 : KeyStoreServiceClientProxy, IAP2, IKeyStoreService
    {
		public ProxyForIAP2(IRemotePrincipalTerminal terminal, string handle) : base (terminal, handle) { }

		/// <summary>
		/// The argument order here is R1, C, data, R2, unlike the R1, R2, C order of the other
		/// three methods. The stub's CreateChallenge case reads them in this same order.
		/// </summary>
		public byte[] CreateChallenge(Key R1, Key C, byte[] data, Key R2)
		{
			ServiceRequest request = this.CreateRequest(typeof(IAP2), "CreateChallenge");
			request.Set(R1);
			request.Set(C);
			request.Set(data);
			request.Set(R2);
			var response = Transact(request);
			return response.Get<byte[]>();
		}

		public bool VerifyChallenge(Key R1, Key R2, Key C, byte[] data, byte[] s2)
		{
			ServiceRequest request = this.CreateRequest(typeof(IAP2), "VerifyChallenge");
			request.Set(R1);
			request.Set(R2);
			request.Set(C);
			request.Set(data);
			request.Set(s2);
			var response = Transact(request);
			return response.Get<bool>();
		}

		public byte[] CreateResponse(Key R1, Key R2, Key C, byte[] data, byte[] s2)
		{
			ServiceRequest request = this.CreateRequest(typeof(IAP2), "CreateResponse");
			request.Set(R1);
			request.Set(R2);
			request.Set(C);
			request.Set(data);
			request.Set(s2);
			var response = Transact(request);
			return response.Get<byte[]>();
		}

		public bool VerifyResponse(Key R1, Key R2, Key C, byte[] data, byte[] S2, byte[] S3)
		{
			ServiceRequest request = this.CreateRequest(typeof(IAP2), "VerifyResponse");
			request.Set(R1);
			request.Set(R2);
			request.Set(C);
			request.Set(data);
			request.Set(S2);
			request.Set(S3);
			var response = Transact(request);
			return response.Get<bool>();
		}
	}
}

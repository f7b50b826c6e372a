#nullable enable
using System;
using Common;
using Security.Tickets;

namespace Security.Serialization.Stubs
{
	using Security.Interfaces.KeyStores;

	public class StubForIPasswordStore : KeyStoreServiceServerStub
	{
		public StubForIPasswordStore(IServiceProvider target) : base(target)
		{
		}

		/// <summary>
		/// An unknown method throws, as in the load stub.
		/// </summary>
		public override ServiceResponse Transact( ServiceRequest request )
		{
			var target = _target.GetService<IPasswordStore>();
			ServiceResponse response = PrepareResponse(request);

			switch (request.MethodName)
			{
				case "BeginPasswordActivation":
					{
						byte[] data = request.Get<byte[]>();
						// The discard keys are still read so the elements after them line up with
						// their positions.
						Key discard0 = request.Get<Key>();
						Key discard1 = request.Get<Key>();
						byte[] v, r2;
						// v before r2, matching the order the proxy is expected to read them.
						target.BeginPasswordActivation(data, discard0, discard1, out v, out r2);
						response.Set(v);
						response.Set(r2);
						break;
					}
				case "DecryptPasswordActivation":
					{
						Key R1 = request.Get<Key>();
						Key discard0 = request.Get<Key>();
						byte[] s2 = request.Get<byte[]>();
						byte[] encrypted = request.Get<byte[]>();
						Key key = target.DecryptPasswordActivation(R1, discard0, s2, encrypted);
						response.Set(key);
						break;
					}
				case "ContinuePasswordActivation":
					{
						byte[] data = request.Get<byte[]>();
						Key S1 = request.Get<Key>();
						Key discard1 = request.Get<Key>();
						string password = request.Get<string>();
						byte[] encrypted;
						// The out value is the only result sent back.
						target.ContinuePasswordActivation(data, S1, discard1, password, out encrypted);
						response.Set(encrypted);
						break;
					}
				case "VerifyPasswordActivation":
					{
						Key Rout1 = request.Get<Key>();
						Key Se1 = request.Get<Key>();
						Key discard1 = request.Get<Key>();
						string password = request.Get<string>();
						byte[] Su1 = request.Get<byte[]>();
						bool rvalue = target.VerifyPasswordActivation(Rout1, Se1, discard1, password, Su1);
						response.Set(rvalue);
						break;
					}
				case "Decrypt":
					{
						Key discard0 = request.Get<Key>();
						byte[] b = request.Get<byte[]>();
						byte[] c = request.Get<byte[]>();
						Key key = target.Decrypt(discard0, b, c);
						response.Set(key);
						break;
					}
				case "CreatePasswordVerifier":
					{
						byte[] data = request.Get<byte[]>();
						Key M1 = request.Get<Key>();
						Key discard1 = request.Get<Key>();
						byte[] x2, v;
						target.CreatePasswordVerifier(data, M1, discard1, out x2, out v);
						// x2 before v, in the call's output order.
						response.Set(x2);
						response.Set(v);
						break;
					}
				case "VerifyPasswordLogin":
					{
						Key R1 = request.Get<Key>();
						Key R2 = request.Get<Key>();
						byte[] M = request.Get<byte[]>();
						byte[] S = request.Get<byte[]>();
						bool rvalue = target.VerifyPasswordLogin(R1, R2, M, S);
						response.Set(rvalue);
						break;
					}
				case "ComputePasswordVerificationKey":
					{
						Key discard0 = request.Get<Key>();
						byte[] v = request.Get<byte[]>();
						Key rvalue = target.ComputePasswordVerificationKey(discard0, v);
						response.Set(rvalue);
						break;
					}
				default: 
					throw new NotSupportedException("E4084-01: stub method " + request.MethodName + " was not supported.");
			}

			return response;
		}
	}
}

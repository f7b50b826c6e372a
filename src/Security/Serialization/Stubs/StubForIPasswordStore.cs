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
						// The keys are read in order so the elements after them line up with
						// their positions.
						Key c = request.Get<Key>();
						Key seph = request.Get<Key>();
						byte[] v, r2;
						// v before r2, matching the order the proxy is expected to read them.
						target.BeginPasswordActivation(data, c, seph, out v, out r2);
						response.Set(v);
						response.Set(r2);
						break;
					}
				case "DecryptPasswordActivation":
					{
						Key c = request.Get<Key>();
						Key seph = request.Get<Key>();
						byte[] s2 = request.Get<byte[]>();
						byte[] encrypted = request.Get<byte[]>();
						Key key = target.DecryptPasswordActivation(c, seph, s2, encrypted);
						response.Set(key);
						break;
					}
				case "ContinuePasswordActivation":
					{
						byte[] data = request.Get<byte[]>();
						Key c = request.Get<Key>();
						Key seph = request.Get<Key>();
						string ac = request.Get<string>();
						byte[] encrypted;
						// The out value is the only result sent back.
						target.ContinuePasswordActivation(data, c, seph, ac, out encrypted);
						response.Set(encrypted);
						break;
					}
				case "VerifyPasswordActivation":
					{
						Key c = request.Get<Key>();
						Key key = request.Get<Key>();
						Key seph = request.Get<Key>();
						string ac = request.Get<string>();
						byte[] ver = request.Get<byte[]>();
						bool rvalue = target.VerifyPasswordActivation(c, key, seph, ac, ver);
						response.Set(rvalue);
						break;
					}
				case "Decrypt":
					{
						Key keyin = request.Get<Key>();
						byte[] b = request.Get<byte[]>();
						byte[] c = request.Get<byte[]>();
						Key key = target.Decrypt(keyin, b, c);
						response.Set(key);
						break;
					}
				case "CreatePasswordVerifier":
					{
						byte[] data = request.Get<byte[]>();
						Key c = request.Get<Key>();
						Key seph = request.Get<Key>();
						byte[] x2, v;
						target.CreatePasswordVerifier(data, c, seph, out x2, out v);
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
						Key c = request.Get<Key>();
						byte[] v = request.Get<byte[]>();
						Key rvalue = target.ComputePasswordVerificationKey(c, v);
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

/*
 * Dispatches IPasswordStore calls for password activation, verifier creation and login checks to
 * the implementation found in the service provider. Each case reads its arguments from the front
 * of the request in a fixed order, makes the call, and sets its outputs on the response in a fixed
 * order. Any change to an argument list must therefore be matched on the sending side. Unknown
 * method names throw NotSupportedException.
 */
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
						byte[] r, s;
						// r before s, matching the order the proxy is expected to read them.
						target.BeginPasswordActivation(data, c, seph, out r, out s);
						response.Set(r);
						response.Set(s);
						break;
					}
				case "DecryptPasswordActivation":
					{
						// Reads two keys, then the two byte arrays c1 and c2, in the order
						// DecryptPasswordActivation takes them.
						Key c = request.Get<Key>();
						Key seph = request.Get<Key>();
						byte[] c1 = request.Get<byte[]>();
						byte[] c2 = request.Get<byte[]>();
						Key key = target.DecryptPasswordActivation(c, seph, c1, c2);
						response.Set(key);
						break;
					}
				case "ContinuePasswordActivation":
					{
						byte[] data = request.Get<byte[]>();
						Key c = request.Get<Key>();
						Key seph = request.Get<Key>();
						string ac = request.Get<string>();
						byte[] r;
						// ContinuePasswordActivation has a single output, so only one element goes
						// back.
						target.ContinuePasswordActivation(data, c, seph, ac, out r);
						response.Set(r);
						break;
					}
				case "VerifyPasswordActivation":
					{
						// Here the keys come as c, key, seph, which differs from the c, seph order
						// of the activation cases; the reads must keep this order.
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
						byte[] r, s;
						target.CreatePasswordVerifier(data, c, seph, out r, out s);
						// r before s, in the call's output order.
						response.Set(r);
						response.Set(s);
						break;
					}
				case "VerifyPasswordLogin":
					{
						// r is read before s, the same order in which CreatePasswordVerifier puts
						// its outputs on the response.
						Key c = request.Get<Key>();
						Key key = request.Get<Key>();
						byte[] r = request.Get<byte[]>();
						byte[] s = request.Get<byte[]>();
						bool rvalue = target.VerifyPasswordLogin(c, key, r, s);
						response.Set(rvalue);
						break;
					}
				case "ComputePasswordVerificationKey":
					{
						Key c = request.Get<Key>();
						// Takes the key c and a byte array ph1 and returns a single Key.
						byte[] ph1 = request.Get<byte[]>();
						Key rvalue = target.ComputePasswordVerificationKey(c, ph1);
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

// Stands in for a person's identity at the outside e-ID (DIGID) service, which can't be had here: a self-signed ECIC
// certificate naming the user, made with the project's own key store and certificate classes, that the handshake
// proves to the program (CubeAuthenticationHandshake) through the project's ECAP client.
using Security;
using Security.Configuration;
using Security.ECAP;
using Security.Interfaces;
using Security.Interfaces.Certificates;
using Security.Interfaces.KeyStores;
using Security.KeyStores;
using Security.Serialization;

namespace Stubs.DigidService
{
	/// <summary>
	/// A user known to the stand-in: the ECIC credential it signs in with.
	/// </summary>
	public class DigidUser
	{
		private readonly IKeyStore _store;
		private readonly ISecurityPrincipal _principal;

		/// <summary>
		/// The name the user signs in under.
		/// </summary>
		public string Login { get; }

		/// <summary>
		/// The name the program knows the user by once signed in (ECICSecurityCredential.UserName: UPN/key id).
		/// </summary>
		public string Name { get; }

		public DigidUser(string login)
		{
			Login = login;
			_store = new KeyStoreFactory().CreateKeyStore(new KeyStoreParameters(new DefaultVolatileKeyStoreConfiguration()) { Label = "digid:" + login });
			var key = _store.CreateStatic("digid:" + login + ":key");
			var certificate = (IECICertificate)CertificateFactory.CreateSelfSignedECICertificate(_store, key, login);
			_principal = PrincipalFactory.CreateCertificatePrincipal(_store, certificate);
			Name = certificate.UPN + "/" + certificate.KeyID;
		}

		/// <summary>
		/// Starts a sign-in: the ephemeral key whose public part the pairing code carries as its commitment, and the
		/// ECAP client that answers the program's challenge with it.
		/// </summary>
		public ISecurityProtocolTerminal StartHandshake(out byte[] commitment)
		{
			var ephemeral = _store.CreateEphemeral();
			var client = new ECAProtocolClient(_principal) { WantTicket = false };
			client.InjectedCommitment = ephemeral;
			commitment = ephemeral.RawData;
			return new SerializationWrapper(client, new ECAPMessageBERSerializer());
		}
	}
}

using Security.Configuration;
using Security.ECAP;
using Security.Interfaces;
using Security.Interfaces.KeyStores;
using Security.KeyStores;
using Security.Serialization;

using Xunit;

namespace Security.Tests.Security
{
    public class HandshakeTests
    {
        static ISecurityPrincipal Principal(string name)
        {
            var store = new KeyStoreFactory().CreateKeyStore(new KeyStoreParameters(new DefaultVolatileKeyStoreConfiguration()) { Label = name });
            var key = store.CreateStatic(name + "-key");
            var cert = CertificateFactory.CreateSelfSignedECICertificate(store, key, name);
            return PrincipalFactory.CreateCertificatePrincipal(store, cert);
        }

        [Fact]
        public void ClientAndServerAuthenticateEachOther()
        {
            var server = ((ISecurityProtocolServerFactory)Principal("server").GetService(typeof(ISecurityProtocolServerFactory))).CreateServer();
            var clientprincipal = Principal("client");
            var client = new SerializationWrapper(new ECAProtocolClient(clientprincipal) { WantTicket = false }, new ECAPMessageBERSerializer());

            var commitment = client.Start();
            var challenge = server.Process(commitment);
            var response = client.Process(challenge);
            server.Process(response);

            Assert.Equal(SecurityProtocolDisposition.ready, client.Disposition);
            Assert.Equal("client", ((ISecurityPrincipal)server.GetResult("Remote")).Name);
        }

        [Fact]
        public void ATamperedChallengeIsRefused()
        {
            var server = ((ISecurityProtocolServerFactory)Principal("server").GetService(typeof(ISecurityProtocolServerFactory))).CreateServer();
            var client = new SerializationWrapper(new ECAProtocolClient(Principal("client")) { WantTicket = false }, new ECAPMessageBERSerializer());

            var challenge = (byte[])server.Process(client.Start());
            challenge[challenge.Length - 5] ^= 1;

            var error = Record.Exception(() => client.Process(challenge));
            Assert.Contains("signature is invalid", error.Message);
            Assert.NotEqual(SecurityProtocolDisposition.ready, client.Disposition);
        }
    }
}

using Security.Configuration;
using Security.Exceptions;
using Security.Interfaces;
using Security.Interfaces.KeyStores;
using Security.KeyStores;
using Security.Serialization;
using Security.Tickets;

using Xunit;

namespace Security.Tests.Security
{
    public class TicketTests
    {
        static ISecurityPrincipal Principal(string name)
        {
            var store = new KeyStoreFactory().CreateKeyStore(new KeyStoreParameters(new DefaultVolatileKeyStoreConfiguration()) { Label = name });
            var key = store.CreateStatic(name + "-key");
            return PrincipalFactory.CreateCertificatePrincipal(store, CertificateFactory.CreateSelfSignedECICertificate(store, key, name));
        }

        [Fact]
        public void ASignedTicketValidatesAndAChangedOneIsRefused()
        {
            var signer = Principal("issuer");
            var ticket = new ServiceTicket { Unique = new byte[] { 1, 2, 3 }, Realm = "realm", AuthenticatedNames = new[] { AuthenticatedNameFactory.GetFirstName(signer) } };
            ticket.Signatures = new[] { new TicketSigner(signer).Sign(ticket) };
            var validator = new TicketValidator(null) { Resolve = keyid => signer };

            validator.Validate(ticket);

            ticket.Realm = "other";
            Assert.Throws<SecurityValidationException>(() => validator.Validate(ticket));
            ticket.Signatures = new TicketSignature[0];
            Assert.Throws<SecurityValidationException>(() => validator.Validate(ticket));
        }

        [Fact]
        public void ATicketForTheAnonymousNameIsSignedAndValidated()
        {
            var signer = Principal("issuer");
            var ticket = new ServiceTicket { Unique = new byte[] { 1, 2, 3 }, Realm = "realm", AuthenticatedNames = new[] { AuthenticatedNameFactory.GetFirstName() } };
            ticket.Signatures = new[] { new TicketSigner(signer).Sign(ticket) };

            new TicketValidator(null) { Resolve = keyid => signer }.Validate(ticket);
        }
    }
}

using System.Linq;

using Security.Serialization;
using Security.Tickets;
using Serialization.BER;

using Xunit;

namespace Security.Tests.Serialization
{
    public class BERSerializerTests
    {
        [Fact]
        public void ServiceTicketRoundTripsThroughTheTicketSerializer()
        {
            var ticket = new ServiceTicket
            {
                Unique = new byte[] { 1, 2, 3 },
                Realm = "example",
                AuthenticatedNames = new AuthenticatedName[] { new AuthenticatedTrustedName { Name = "alice@example" }, new GroupMembership { Name = "staff" } },
                Certificates = new[] { new TicketCertificate { ContentType = "ecic", Disposition = TicketCertificateDisposition.issuer, Content = new byte[] { 9 } } },
                Signatures = new[] { new TicketSignature { Signer = "K1", VerifyData = new byte[] { 7, 7 } } },
            };

            var serializer = new TicketSerializer();
            var bytes = serializer.Serialize(ticket);
            Assert.Equal(new Tag(TagClass.CONTEXT, true, (int)SecuritySerializationIdentifier.ServiceTicket), BERNode.Parse(bytes).Tag);

            var read = serializer.Deserialize<ServiceTicket>(bytes);
            Assert.Equal(ticket.Unique, read.Unique);
            Assert.Equal("example", read.Realm);
            Assert.Equal(new[] { typeof(AuthenticatedTrustedName), typeof(GroupMembership) }, read.AuthenticatedNames.Select(n => n.GetType()));
            Assert.Equal(new[] { "alice@example", "staff" }, read.AuthenticatedNames.Select(n => n.Name));
            Assert.Equal(TicketCertificateDisposition.issuer, read.Certificates[0].Disposition);
            Assert.Equal(new byte[] { 9 }, read.Certificates[0].Content);
            Assert.Equal("K1", read.Signatures[0].Signer);
            Assert.Equal(bytes, serializer.Serialize(read));
        }

        [Fact]
        public void UnknownTypesAndTagsAreRefused()
        {
            var serializer = new TicketSerializer();
            // InvalidCredentialReason is not one of the ticket types
            Assert.Throws<System.NotSupportedException>(() => serializer.Serialize(new global::Security.Reason.InvalidCredentialReason()));
            Assert.Throws<BERException>(() => serializer.Deserialize(BERNode.CreateContextSpecific(999).GetOuterBytes()));
        }
    }
}

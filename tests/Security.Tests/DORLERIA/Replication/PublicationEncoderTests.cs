using System;
using DORLERIA.Exceptions;
using DORLERIA.Publications.Data;
using DORLERIA.Replication;
using DORLERIA.Replication.Converters;
using DORLERIA.Replication.Data;
using Security.Interfaces;
using Xunit;

namespace Security.Tests.DORLERIA.Replication
{
    public class PublicationEncoderTests
    {
        [Fact]
        public void CollectionManifestDecodesFromItsPublicationRecordAndUnknownContentIsRefused()
        {
            var manifest = new CollectionManifestPublication { CollectionURI = "quasadex:collection:ABC", DisplayName = "Notes" };
            var when = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
            var record = new PublicationRecord
            {
                ContentType = "x-application/aonrpl-4271-07-01",
                Content = new ReplicationDataSerializer().SerializeToArray(manifest),
                PublicationTime = when,
            };

            var decoded = Assert.IsType<CollectionManifestPublication>(new PublicationEncoder().Decode(record));

            Assert.Equal("quasadex:collection:ABC", decoded.CollectionURI);
            Assert.Equal("Notes", decoded.DisplayName);
            Assert.Equal(when, decoded.PublicationTime);

            record.ContentType = "x-application/unknown";
            Assert.Throws<PublicationDecodingException>(() => new PublicationEncoder().Decode(record));
        }

        private class FlipProtection : ISecurityProtocolProtection
        {
            public byte[] Protect(byte[] plain) => Array.ConvertAll(plain, x => (byte)(x ^ 0x5A));

            public byte[] UnProtect(byte[] enciphered) => Protect(enciphered);
        }

        [Fact]
        public void ChangeSetPublicationProtectedWithAFixedKeyDecodesWithThatKey()
        {
            var protection = new FlipProtection();
            var publication = new ChangeSetPublication { ChangeSetIdentifier = "cs-1", EncodedLocator = new byte[] { 1, 2, 3 }, ChangeSetTime = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc) };
            var wparam = new PublicationFactory(protection, "k1").GetPublicationWriteParameters(publication);
            var record = new PublicationRecord { ContentType = wparam.ContentType, Content = wparam.Content };

            var decoded = new PublicationEncoder(protection).Decode<ChangeSetPublication>(record);

            Assert.Equal("cs-1", decoded.ChangeSetIdentifier);
        }
    }
}

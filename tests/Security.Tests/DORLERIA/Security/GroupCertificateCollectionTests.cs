using System;
using System.Linq;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Security;
using DORLERIA.Security.Groups;
using Xunit;

namespace Security.Tests.DORLERIA.Security
{
    public class GroupCertificateCollectionTests
    {
        private static PublicationManifestHeader Published(string member, int day) => new PublicationManifestHeader
        {
            Record = new PublicationRecord { ContentIndex = member },
            PublicationTime = new DateTime(2026, 3, day, 0, 0, 0, DateTimeKind.Utc),
        };

        [Fact]
        public void ApplyingAGroupPublishesNewMembersConcealsFormerOnesAndKeepsTheRest()
        {
            var mapper = new GroupSecurityMapper { CollectionURI = "quasadex:collection:GROUP" };
            var members = new GroupCertificateCollection().WithCertificates(new[]
            {
                new GroupCertificateEntry(mapper, Published("ann/A", 1)),
                new GroupCertificateEntry(mapper, Published("bob/B", 1)),
                new GroupCertificateEntry(mapper, Published("bob/B", 2)),
            });

            members.Apply(mapper, new SharingGroup().WithParticipant("ann/A", SharingRole.Owner).WithParticipant("cid/C", SharingRole.Reader));

            Assert.Equal(3, members.Count);
            Assert.Equal(GroupCertificateAction.Unchanged, members.TryGetEntry("ann/A").Action);
            Assert.Equal(SharingRole.Owner, members.TryGetEntry("ann/A").Role);
            var bob = members.TryGetEntry("bob/B");
            Assert.Equal(GroupCertificateAction.Conceal, bob.Action);
            Assert.Equal(2, bob.AllHeaders.Count());
            Assert.Equal(new DateTime(2026, 3, 2, 0, 0, 0, DateTimeKind.Utc), bob.PublicationTime);
            Assert.Equal(GroupCertificateAction.Publish, members.TryGetEntry("cid/C").Action);
            Assert.Throws<ArgumentException>(() => new GroupCertificateEntry(mapper, Published(null, 1)));
        }
    }
}

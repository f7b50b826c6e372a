using System;
using System.IO;
using System.Linq;
using DORLERIA.Publications;
using DORLERIA.Security;
using DORLERIA.Security.Collections;
using DORLERIA.Security.Data;
using Xunit;

namespace Security.Tests.DORLERIA.Security
{
    public class CollectionProtectionKeyTests
    {
        [Fact]
        public void KeyWrappedForAParticipantCertificateUnwrapsToTheSameKey()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cpktest-" + Guid.NewGuid().ToString("N"));
            try
            {
                var service = new PfxProtectionService();
                service.CreateCredential(new CredentialParameters { Name = "dave", SecurityDirectory = dir, Password = PasswordFactory.FromPlainText("pw") });
                var cert = service.Load(Path.Combine(dir, "dave.pfx"), "pw").GetX509Certificate2();
                var cpk = CollectionProtectionKey.CreateNew();

                var back = CPK_4536.Decode(CPK_4536.Encode(cpk, cert), cert);

                Assert.Equal(cpk.KeyIdentifier, back.KeyIdentifier);
                Assert.Equal(cpk.GetKeyMaterial(), back.GetKeyMaterial());
            }
            finally
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void CryptogramOfAnotherAlgorithmIsRefused()
        {
            var content = new CryptogramContent { Algorithm = "DES", KeyMaterial = new byte[32] };

            Assert.Throws<NotSupportedException>(() => CollectionProtectionKey.Load(content));
        }

        [Fact]
        public void AParticipantRemovedAndAddedAgainIsInTheAccessControlList()
        {
            var participants = new ParticipantCollection(null);
            participants.Apply(new SharingGroup().WithParticipant("erin/E"));
            participants.Apply(new SharingGroup());
            participants.Apply(new SharingGroup().WithParticipant("erin/E"));

            Assert.Contains("erin/E", participants.GetAccessControl().Entries.Select(e => e.UPN));
        }
    }
}

using System;
using System.IO;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using Xunit;

namespace Security.Tests.DORLERIA.Security
{
    public class DORLERIACertificateManagerTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "certmgr-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        private global::Security.Context.ISecurityContext CreateCredential(PfxProtectionService service, string name)
        {
            service.CreateCredential(new CredentialParameters
            {
                Name = name,
                SecurityDirectory = _dir,
                Password = PasswordFactory.FromPlainText("secret"),
                RepositoryURI = "https://127.0.0.1:4712/",
            });
            return service.Load(Path.Combine(_dir, name + ".pfx"), "secret");
        }

        [Fact]
        public void PublicCertificateServesOnlyPublicLookupsUntilItsCredentialLogsIn()
        {
            var credential = CreateCredential(new PfxProtectionService(), "dave");
            var manager = new DORLERIACertificateManager(new PfxProtectionService());

            var pub = manager.LoadCertificate(new MemoryStream(credential.GetEncodedCertificate()));

            Assert.False(pub.HasPrivateKey);
            Assert.Equal(credential.UserName, pub.UserName);
            Assert.Same(pub, manager.LookupContext(credential.UserName, true));
            Assert.Null(manager.LookupContext(credential.UserName, false));

            Assert.Same(credential, manager.RegisterContext(credential));
            Assert.Same(credential, manager.LookupContext(credential.UserName, false));
            Assert.Same(credential, manager.LoadCertificate(new MemoryStream(credential.GetEncodedCertificate())));
            Assert.Single(manager.Contexts);
        }

        [Fact]
        public void UnknownUserIsNotFound()
        {
            var manager = new DORLERIACertificateManager(new PfxProtectionService());
            manager.RegisterContext(CreateCredential(new PfxProtectionService(), "erin"));

            Assert.Null(manager.LookupContext("frank", true));
            Assert.Null(manager.LookupContextAsync("frank").Result);
        }
    }
}

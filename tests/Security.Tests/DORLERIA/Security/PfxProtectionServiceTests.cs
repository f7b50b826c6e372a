using System;
using System.IO;
using System.Threading.Tasks;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using Xunit;

namespace Security.Tests.DORLERIA.Security
{
    public class PfxProtectionServiceTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "pfxtest-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        private CredentialParameters Parameters(string name, string password) => new CredentialParameters
        {
            Name = name,
            SecurityDirectory = _dir,
            Password = PasswordFactory.FromPlainText(password),
            RepositoryURI = "https://127.0.0.1:4712/",
        };

        [Fact]
        public void CreatedCredentialLoadsBackFromItsPfxFileWithItsPrivateKey()
        {
            var service = new PfxProtectionService();
            SecurityStatusResult created = service.CreateCredential(Parameters("alice", "secret"));

            var loaded = service.Load(Path.Combine(_dir, "alice.pfx"), "secret");

            Assert.True(loaded.HasPrivateKey);
            Assert.Equal(created.CertHashString, loaded.GetCertHashString());
            Assert.Equal("https://127.0.0.1:4712/", loaded.GetSecurityStatus().RepositoryURI);
        }

        [Fact]
        public void ExistingFileIsNotOverwrittenAndWrongPasswordIsRefused()
        {
            var service = new PfxProtectionService();
            service.CreateCredential(Parameters("bob", "secret"));

            Assert.Throws<IOException>(() => service.CreateCredential(Parameters("bob", "other")));
            Assert.ThrowsAny<Exception>(() => service.Load(Path.Combine(_dir, "bob.pfx"), "wrong"));
        }

        [Fact]
        public async Task ExportedCredentialImportsBackWithTheSameCertificate()
        {
            var service = new PfxProtectionService();
            service.CreateCredential(Parameters("carol", "secret"));
            var context = service.Load(Path.Combine(_dir, "carol.pfx"), "secret");
            ISecurityTransfer transfer = service;

            byte[] content = await transfer.Export(context, new SecurityExportParameters { Password = "transfer" });
            var imported = await transfer.Import(new SecurityImportParameters { Content = content, Password = "transfer" });

            Assert.True(imported.HasPrivateKey);
            Assert.Equal(context.GetCertHashString(), imported.GetCertHashString());
        }
    }
}

using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using Common;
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
        public async Task ACertificateSetAsTrustedRootIsTrustedOnceTheCallReturns()
        {
            var service = new PfxProtectionService();
            service.CreateCredential(Parameters("dan", "secret"));
            var cert = service.Load(Path.Combine(_dir, "dan.pfx"), "secret").GetX509Certificate2();
            var roots = new PfxRootCertificates(Path.Combine(_dir, "roots"));

            var set = roots.SetTrustedRoot(cert);

            Assert.Same(set, await Task.WhenAny(set, Task.Delay(10000)));
            Assert.True(roots.IsRootCertificate(cert));
        }

        [Fact]
        public void AServerCertificateIssuedForAnotherHostNameIsRejected()
        {
            var cert = Communication.HttpsServerTests.Certificate();
            var validator = new PfxCertificateValidator(new PfxProtectionService());
            validator.SetAccept(cert.GetCertHash());

            Assert.True(validator.ShouldAccept(DORLERIACertificateUsage.ServerAuthentication, cert, null, System.Net.Security.SslPolicyErrors.None));
            Assert.False(validator.ShouldAccept(DORLERIACertificateUsage.ServerAuthentication, cert, null, System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch));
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
        /// <summary>
        /// An RSA key whose CRT exponent DP has a leading zero byte: Mono's native certificate refuses it as the
        /// runtime encodes it, so CopyWithPrivateKey drops it (the credential was written as a PFX without key).
        /// </summary>
        private const string KeyWithLeadingZeroDP =
            "<RSAKeyValue><Modulus>ss8nTaSER+S9pxH8YJLLiSU3VjYw4MwRsEOvdGNOC+ItZ0uEf9NCKN25o/wWe385S2XakWjQWQoK7o"
            + "QydkCJwdBAGgSkKfb5f1DbmO+mJ4J8Pgwc4dr+EZoR9W/WfPUWmDLY7NlZ2ivJdj/iDidFeKNuxxCx89se4mu4n8YCEkX5Df0gA6"
            + "k6gAXYAkb/48x3kZ+aMyrCAsSt4+jxkv5Pu588TjPsCjSP2yrHROgcQm2JpnWkgQs+A5xSkL4fbBah61tZX6iXbsDjQSHgr6p+eT"
            + "epM4AhRLlgsUXzMjFm5swoPLIYDfS1yJsFuTcwNou4wZPQxZQjblI4BHkiO13Vyw==</Modulus><Exponent>AQAB</Exponent"
            + "><P>3eBj1J8XUo6wlw95jyEF5D9rgn5zUBiCB29YoaTTRdLsjn9BbS7Zzh8ayzdBsMfJxtLM9Dq0VeFCt7qqhYDXVVUr+WKA0kLQ"
            + "2wmdpgD6ZXXzyUSerTcMppxTLNQcCQUiBUvkiwgMCiC5N3P4xDDYdzZikwlZ7bnm4Z1wg8npBd0=</P><Q>zk8jc3PhzU0gSHAX/"
            + "Um9ZT3iTVJteXb8fqUdYQxN60KTL3Q1hCQPpTt/fcZOngpO/Hy/dIi7oOuWdlg1xtj6+8wT2JIEIkc2HpH/+rRMmysIP8gENaQ9J"
            + "+j4ZhfvkBSClnFK4M3zKb/NcJGBB2gbTEVvzkAQSqI9Bt4BfKJ4c8c=</Q><DP>AGZFB775lcZ3/u2iNGXE0vJiSSvdHUnOAiFrM"
            + "W9QihGlJ2SHQ6EP91ULAU6qKZ1Sea8re00XwgfTzOzjHbZrrNWobJyGytof8iUESaY6zS/3LmeXOYyd0zb4113SZxnBQ+0tDisHi"
            + "oUgkD7/Nas42I4ag1VC+jCZf9J+v13/s2k=</DP><DQ>wTd42i3TcfUjoPPqY7tl96WHhicGhFWdj/aPl05wwz6snirV3BXx2Svp"
            + "8R+CjZzV8L3ciQVtw/4gAmIGq16XYK72f0PxPzE2TFcsR94ISOJ6bVGkL6DL7c7QpL0SDfxHeSJNoFEBxT3u59g94XPs7PezCJUT"
            + "LPLY+M9+0P1Qlg0=</DQ><InverseQ>CYviTXjNGYZ+09pA3RAuJfmf2ZDtBxO4iqrWcoVGXzrcUUOmSqtLkD3dd6OJ8sjgVpx/R"
            + "avoAFrRCSRVRAxMRxq/QYutVCf5BpYCIf/5d+yoiJWanza/WY0UvkO0FuB/98ue5zQZHuY0of2xx3mCHCpD2ird5kVl734m7TKVL"
            + "kQ=</InverseQ><D>V1DnTXfwDLd7kVEsH/CvKaqdyiCuX6fnX16+GCTCIPVy3IU5D76XCSO1GonoZKgsz0/OmsFHNKO90NmHVs2"
            + "PN7C9DLeFfuSW04AlrBoi1hpXF2mM1RG+jdPhvyu83spEHVB/M7GzueE2AOOTPPwaZZ3RY64YaA9xlnmp74Oe0VK/AscjCurEJ7m"
            + "iPRnkaI9+C/ggzzx18byphhkG5A65f7/TUPYFrGomYfWtZKNQs/EB5cEBJkbkUK6cbEZdYwcvOHKW/0+opO7QVL4vC9N3yZbcTv4"
            + "tEwmjpIwgZUDirbMJXd7uwGjH5g/D7hinQHnLESQzj7tcikVJG437CXuceQ==</D></RSAKeyValue>";

        [Fact]
        public void AKeyTheRuntimeCannotAttachIsReplacedAndTheCredentialKeepsItsPrivateKey()
        {
            // The builder reuses the key persisted under the name's container; seed it with such a key.
            string name = "dp" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string container = ("quasadex:x509:FGWNSWP2GCFXZLK4BBAHODGQG2TZU5OS:" + name + ":container").ToSHA256().ToBase32();
            using (var seeded = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = container }))
            {
                seeded.FromXmlString(KeyWithLeadingZeroDP);
                seeded.PersistKeyInCsp = true;
            }

            var service = new PfxProtectionService();
            SecurityStatusResult created = service.CreateCredential(Parameters(name, "secret"));

            Assert.True(created.HasPrivateKey);
            Assert.True(service.Load(Path.Combine(_dir, name + ".pfx"), "secret").HasPrivateKey);
        }
    }
}

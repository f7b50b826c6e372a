using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading.Tasks;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Exceptions;
using DORLERIA.Manifest;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using Xunit;

namespace Security.Tests.DORLERIA.Security
{
    public class DORLERIACertificateResolverTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "certres-" + Guid.NewGuid().ToString("N"));
        private readonly PfxProtectionService _protection = new PfxProtectionService();
        private readonly DORLERIACertificateManager _certificates;
        private readonly Contacts _contacts = new Contacts();
        private readonly ICollectionManager _workspace;

        public DORLERIACertificateResolverTests()
        {
            _certificates = new DORLERIACertificateManager(_protection);
            _workspace = (ICollectionManager)new Workspace(this).GetTransparentProxy();
        }

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        /// <summary>The workspace parts the resolver reads: protection, certificates, manifest cache; no services, no repositories.</summary>
        private class Workspace : RealProxy
        {
            private readonly DORLERIACertificateResolverTests _t;

            public Workspace(DORLERIACertificateResolverTests t) : base(typeof(ICollectionManager)) { _t = t; }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                object result;
                switch (call.MethodName)
                {
                    case "get_Protection": result = _t._protection; break;
                    case "get_Certificates": result = _t._certificates; break;
                    case "get_ManifestCache": result = _t._contacts; break;
                    case "GetService": case "get_DefaultRepository": case "get_DefaultSecurity": result = null; break;
                    default: throw new NotSupportedException(call.MethodName);
                }
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }

        /// <summary>The inventory's contacts ("@/contacts/&lt;user&gt;"): user manifests with their certificate files.</summary>
        private class Contacts : IManifestCache
        {
            public readonly Dictionary<string, IManifestEntry> Entries = new Dictionary<string, IManifestEntry>();

            public Task<IManifestEntry> GetEntry(IEnumerable<string> path)
            {
                var key = string.Join("/", path);
                return Entries.TryGetValue(key, out var entry) ? Task.FromResult(entry) : throw new FileNotFoundException(key);
            }

            public void Invalidate(IEnumerable<string> path, bool recurse) { }

            public void RegisterSource(IManifestSource source, IEnumerable<string> path = null) { }
        }

        private class UserManifestEntry : IManifestEntry
        {
            public UserManifestEntry(string upn, byte[] certificate)
            {
                var manifest = XmlManifestFactory.Create(ManifestKind.UserManifest);
                manifest.SetPropertyText("UPN", upn);
                Manifest = manifest;
                Self = ChangeSetFactory.Directory("user").WithElement(
                    ChangeSetFactory.File("certificate.cer", new AdHocStreamContent(new MemoryStream(certificate), true)));
            }

            public ChangeSet ChangeSet { get; } = ChangeSetFactory.CreateChangeSet();
            public IServiceProvider Parent => null;
            public string[] Path => new[] { "@", "contacts" };
            public IPublicationManifest Manifest { get; }
            public Change Self { get; }
            public IManifestSource Source => null;
            public bool WasDiscarded => false;
            public Task IsReady() => Task.CompletedTask;
            public Task<Stream> ReadContent(IEnumerable<string> relativepath) => throw new NotSupportedException();
            public void Discard() { }
        }

        private global::Security.Context.ISecurityContext CreateCredential(string name)
        {
            _protection.CreateCredential(new CredentialParameters
            {
                Name = name,
                SecurityDirectory = _dir,
                Password = PasswordFactory.FromPlainText("secret"),
                RepositoryURI = "https://127.0.0.1:4712/",
            });
            return new PfxProtectionService().Load(System.IO.Path.Combine(_dir, name + ".pfx"), "secret");
        }

        [Fact]
        public async Task ContactsCertificateResolvesTheUserAndIsRegistered()
        {
            var dave = CreateCredential("dave");
            var entry = new UserManifestEntry(dave.UserName, dave.GetEncodedCertificate());
            _contacts.Entries["@/contacts/" + dave.UserName] = entry;

            var result = await new DORLERIACertificateResolver(_workspace).Lookup(dave.UserName);

            Assert.Null(result.Error);
            Assert.Equal(dave.UserName, result.Security.UserName);
            Assert.False(result.Security.HasPrivateKey);
            Assert.Same(entry, result.ManifestEntry);
            Assert.Same(result.Security, _certificates.LookupContext(dave.UserName, true));
        }

        [Fact]
        public async Task CertificateOfAnotherUserIsRefusedAndTheUserStaysUnresolved()
        {
            var erin = CreateCredential("erin");
            var mallory = CreateCredential("mallory");
            _contacts.Entries["@/contacts/" + erin.UserName] = new UserManifestEntry(erin.UserName, mallory.GetEncodedCertificate());

            var result = await new DORLERIACertificateResolver(_workspace).Lookup(erin.UserName);

            Assert.Null(result.Security);
            Assert.IsType<CertificateUnresolvedException>(Assert.IsType<AggregateException>(result.Error).InnerExceptions.First());
            Assert.Empty(_certificates.Contexts);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading.Tasks;
using Common;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Exceptions;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Replication;
using DORLERIA.Repositories.Data;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Security.Trust;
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
        private readonly DORLERIATrustMonitor _trust;

        public DORLERIACertificateResolverTests()
        {
            _certificates = new DORLERIACertificateManager(_protection);
            _workspace = (ICollectionManager)new Workspace(this).GetTransparentProxy();
            _trust = new DORLERIATrustMonitor(_workspace);
        }

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        /// <summary>The workspace parts the resolvers read: protection, certificates, manifest cache, trust; no services, no repositories.</summary>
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
                    case "get_Trust": result = _t._trust; break;
                    case "GetService": case "get_DefaultRepository": case "get_DefaultSecurity": result = null; break;
                    default: throw new NotSupportedException(call.MethodName);
                }
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }

        /// <summary>The manifest cache: the inventory's contacts ("@/contacts/&lt;user&gt;"), user manifests with their certificate files, and published manifests ("~/&lt;content key&gt;").</summary>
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

        /// <summary>A repository whose publication service finds the given records for any anchor.</summary>
        private class Repository : RealProxy
        {
            private readonly RepositorySessionStatus _status;
            private readonly PublicationRecord[] _records;

            public Repository(RepositorySessionStatus status, params PublicationRecord[] records) : base(typeof(IRepositoryLocator))
            {
                _status = status;
                _records = records;
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                switch (call.MethodName)
                {
                    case "get_Location": return new ReturnMessage(_status.Location, null, 0, call.LogicalCallContext, call);
                    case "GetStatus": return new ReturnMessage(Task.FromResult(_status), null, 0, call.LogicalCallContext, call);
                    case "GetHashCode": return new ReturnMessage(GetHashCode(), null, 0, call.LogicalCallContext, call);
                    case "Equals": return new ReturnMessage(call.Args[0] == GetTransparentProxy(), null, 0, call.LogicalCallContext, call);
                    case "GetRepositoryService":
                        var service = new PublicationService(this).GetTransparentProxy();
                        return new ReturnMessage(null, new[] { service, call.Args[1] }, 2, call.LogicalCallContext, call);
                    default: throw new NotSupportedException(call.MethodName);
                }
            }

            private class PublicationService : RealProxy, IPublicationEnumerator
            {
                private readonly Repository _r;

                public PublicationService(Repository r) : base(typeof(IPublicationService)) { _r = r; }

                public Task<PublicationRecord[]> ReadNext(int chunksize = 0) => Task.FromResult(_r._records);

                public override IMessage Invoke(IMessage msg)
                {
                    var call = (IMethodCallMessage)msg;
                    object result = call.MethodName == "Read" ? this : (object)_r._status.Location;
                    return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
                }
            }
        }

        private class RepositoryManifestEntry : IManifestEntry
        {
            public RepositoryManifestEntry(string owner, string location)
            {
                var manifest = XmlManifestFactory.Create(ManifestKind.RepositoryManifest);
                manifest.SetPropertyText("Owner", owner);
                manifest.SetPropertyText("Location", location);
                Manifest = manifest;
            }

            public ChangeSet ChangeSet { get; } = ChangeSetFactory.CreateChangeSet();
            public IServiceProvider Parent => null;
            public string[] Path => new[] { "~" };
            public IPublicationManifest Manifest { get; }
            public Change Self { get; } = ChangeSetFactory.Directory("repository");
            public IManifestSource Source => null;
            public bool WasDiscarded => false;
            public Task IsReady() => Task.CompletedTask;
            public Task<Stream> ReadContent(IEnumerable<string> relativepath) => throw new NotSupportedException();
            public void Discard() { }
        }

        /// <summary>A repository-manifest search result signed (and already validated) for the owner.</summary>
        private static PublicationRecord RepositoryManifestRecord(string owner, int day) => new PublicationRecord
        {
            ContentType = "x-application/pub-4504-17-repository",
            Content = new ReplicationDataSerializer().SerializeToArray(new PublicationManifestHeader { URI = "quasadex:repository" }),
            ContentKey = Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray(),
            PublicationTime = new DateTime(2026, 6, day, 0, 0, 0, DateTimeKind.Utc),
            Signatures = new List<PublicationSignature> { new PublicationSignature { UserName = owner, Disposition = SignatureDisposition.Valid } },
        };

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

        [Fact]
        public async Task RepositoryManifestSearchGoesOnPastAResultWhoseManifestCannotBeRead()
        {
            var owner = CreateCredential("owen");
            var status = new RepositorySessionStatus { Location = "https://127.0.0.1:4712/", Owner = owner.UserName, Certificate = owner.GetEncodedCertificate() };
            var unreadable = RepositoryManifestRecord(owner.UserName, 2); // newest, checked first; no manifest source has it
            var published = RepositoryManifestRecord(owner.UserName, 1);
            var entry = new RepositoryManifestEntry(owner.UserName, status.Location);
            _contacts.Entries["~/" + published.ContentKey.ToBase32()] = entry;
            var repository = (IRepositoryLocator)new Repository(status, unreadable, published).GetTransparentProxy();

            var result = await new DORLERIARepositoryManifestResolver(_workspace).SearchRepositoryManifest(repository, owner);

            Assert.Same(entry, result);
            Assert.Same(entry, await _trust.Lookup(status.Location, TrustRelation.Repository));
        }
    }
}

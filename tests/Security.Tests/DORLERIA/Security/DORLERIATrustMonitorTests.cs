using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading.Tasks;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Manifest;
using DORLERIA.Security;
using DORLERIA.Security.Trust;
using Xunit;

namespace Security.Tests.DORLERIA.Security
{
    public class DORLERIATrustMonitorTests
    {
        /// <summary>A workspace that is never called: registered entries need no search.</summary>
        private class NoWorkspace : RealProxy
        {
            public NoWorkspace() : base(typeof(ICollectionManager)) { }

            public override IMessage Invoke(IMessage msg) => throw new NotSupportedException();
        }

        private class Entry : IManifestEntry
        {
            public Entry(string upn, DateTime published)
            {
                var manifest = XmlManifestFactory.Create(ManifestKind.UserManifest);
                manifest.SetPropertyText("UPN", upn);
                Manifest = manifest;
                Self = ChangeSetFactory.Directory("user", published);
            }

            public ChangeSet ChangeSet => null;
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

        [Fact]
        public async Task NewestRegisteredUserManifestIsTrustedAndAnOlderOneIgnored()
        {
            var trust = new DORLERIATrustMonitor((ICollectionManager)new NoWorkspace().GetTransparentProxy());
            var newer = new Entry("dave/ABC", new DateTime(2026, 5, 1, 0, 0, 0, DateTimeKind.Utc));
            var older = new Entry("dave/ABC", new DateTime(2026, 4, 1, 0, 0, 0, DateTimeKind.Utc));

            Assert.True(trust.Register(newer));
            Assert.False(trust.Register(older));

            Assert.Same(newer, await trust.Lookup("dave/ABC", TrustRelation.User));
        }
    }
}

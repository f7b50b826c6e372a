using DORLERIA.Collections.Locking;
using DORLERIA.FileSystems;
using DORLERIA.Namespaces;
using System.Security.Cryptography;
using DORLERIA.Interfaces;
using DORLERIA.Collections.Abstract;
using System.Linq;
using Common;

namespace DORLERIA.Collections.Entries
{
    /// <summary>
    /// An object that represents a "physical" DORLERIA Collection resolved from the appropriate
    /// <see cref="ICollectionLocator"/> object.
    /// </summary>
    /// <remarks>
    /// The collection object is not in a valid state until the <see cref="AcquireAsync(string)"/>
    /// method is called and completed. The object must be held with a <c>using</c> for deterministic
    /// cleanup (release) of its resources.
    /// </remarks>
    internal class DefaultCollectionEntry : CollectionProjectorEntry
    {
        public DefaultCollectionEntry(ICollectionPresenter parent, string uri) : base(parent, uri)
        {
        }

        public override bool IsLocal => false;
        public override IRepositoryLocator MasterRepository => this.GetMasterRepository();

        //
        // OVERRIDES
        //
        protected sealed override IFileSystemProjector ValidateProjector()
        {
            // The entry creates the file system on its own, so the events are hooked once for each
            // new projector.
            var fs = this.Collections.CreateFileSystem(this);

            // tie the change events into the collection notification
            if (fs.IO is INamespaceEvents eio)
            {
                eio.Inserted += OnNamespaceInserted;
                eio.ManifestChanged += OnManifestChanged;
            }

            return fs;
        }

        private void OnNamespaceInserted(object sender, NamespaceEventArgs e)
        {
            // Changes made before the entry is ready are not reported.
            if (e.Code == NamespaceEventCode.Inserted && this.IsReady)
            {
                this.Collections.NotifyChange(this, e.ChangeSet);
            }
        }

        private void OnManifestChanged(object sender, NamespaceEventArgs e)
        {
            // notify mount manager of change - so it can refresh
            var mm = this.Collections.TryGetService<IMountManager>();
            mm?.Report(this);
        }

        private IRepositoryLocator GetMasterRepository()
        {
            IRepositoryLocator master = null;
            if (this.FS is IFileSystemReplication fsr)
            {
                // The first repository binding is taken as the master; when there is none or no
                // replication, this returns null, and that makes lock escalation skip distributed
                // locking.
                master = fsr.RepositoryBindings.FirstOrDefault();
            }

            return master;
        }
    }
}

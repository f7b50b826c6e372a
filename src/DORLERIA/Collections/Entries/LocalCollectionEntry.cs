using DORLERIA.Collections.Abstract;
using DORLERIA.FileSystems;
using System;

namespace DORLERIA.Collections.Entries
{
    /// <summary>
    /// An object that represents a "physical" DORLERIA Collection resolved from the appropriate
    /// <see cref="ICollectionLocator"/> object.
    /// </summary>
    /// <remarks>
    /// The <see cref="AcquireAsync(string)"/> method must be called and completed before the object
    /// state can be validated. The object must be held with a <c>using</c> for deterministic
    /// cleanup (release) of its resources. Use the validation methods to determine whether the
    /// object signature can be accepted (<see cref="IsReady"/>).
    /// </remarks>
    internal class LocalCollectionEntry : LocalCollectionProjectorEntry
    {
        public LocalCollectionEntry(
            ICollectionPresenter parent,
            Uri uri,
            string localpath) : base(parent, uri, localpath)
        {
        }

        protected override IFileSystemProjector ValidateProjector()
        {
            // Local collections always project straight from the local path with no replication,
            // so they have no master to escalate against.
            return new LocalFileSystemProjector(this.LocalPath);
        }
    }
}

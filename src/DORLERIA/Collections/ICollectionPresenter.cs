using System;
using DORLERIA.Changes;
using DORLERIA.Collections.Abstract;
using DORLERIA.Manifest;

namespace DORLERIA.Collections
{
    /// <summary>The workspace as its mounted collection entries see it.</summary>
    internal interface ICollectionPresenter : ICollectionFactory, IServiceProvider
    {
        /// <summary>The manifest cache of the workspace.</summary>
        IManifestCache ManifestCache { get; }
        /// <summary>Reports a change-set written into an entry.</summary>
        void NotifyChange(CollectionEntry entry, ChangeSet cset);
    }
}

/*
 * Presents an existing publication manifest as an IPublicationSource so it can go through the
 * publishing path again. Nearly every member reads straight through to the wrapped manifest on
 * each access, so changes to that manifest show up here too. Author is kept as given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORLERIA.Changes;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Security;
using Security.Context;

namespace DORLERIA.Shell
{
    public partial class ManifestPublicationSource : IPublicationSource
    {
        public IEnumerable<byte[]> Anchors => M.Anchors;
        /// <summary>
        /// Always false, so the wrapped manifest is never offered for saving.
        /// </summary>
        public bool CanManifestBeSaved => false;
        public string CollectionURI => M.CollectionURI;
        /// <summary>
        /// The content type is derived from the manifest's template on each read.
        /// </summary>
        public string ContentType => PublicationOperations.GetManifestRepositoryContentType(M.Template);
        public string DisplayName => M.DisplayName;
        public string Description => M.Description;
        public ManifestKind Kind => M.Template;
        public IPublicationManifest ManifestToPublish => M;
        public DateTime PublicationDate => M.PublicationDate;
        public string PublicationIdentifier => M.PublicationIdentifier;
        public IEnumerable<PublicationResult> Publications => M.Publications;
        public IEnumerable<PublicationReference> References => M.References;
        /// <summary>
        /// Each repository identifier is resolved through RepositoryManager.Lookup lazily, once per
        /// enumeration. The property is null when the manifest lists no repositories.
        /// </summary>
        public IEnumerable<IRepositoryLocator> Repositories => M.Repositories?.Select(r => RepositoryManager.Lookup(r));
        
        public ISecurityContext Author { get; }
        IPublicationManifest M { get; }

        public ManifestPublicationSource(IPublicationManifest manifest, ISecurityContext author)
        {
            // A null manifest throws at once, so M is never null in the pass-through members.
            M = manifest ?? throw new ArgumentNullException(nameof(manifest));
            Author = author;
        }
    }
}

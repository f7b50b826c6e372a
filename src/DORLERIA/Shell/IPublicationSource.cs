/*
 * Source data for publishing a manifest: its author, access control, anchors, sharing group,
 * target repositories, change set, references and collection details. It also carries flags for
 * whether the manifest was loaded and whether it can be saved. Existing results are supplied
 * through SetPublications, and outcomes are reported through ReportPublication, optionally for one
 * sharing participant. GetNotifications yields the results for a given participant.
 */
using DORLERIA.Changes;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using System.Collections.Generic;
using System;
using Security.Context;

namespace DORLERIA.Shell
{
    public interface IPublicationSource
    {
        PublicationACL AccessControl { get; }
        IEnumerable<byte[]> Anchors { get; }
        ISecurityContext Author { get; }
        bool CanManifestBeSaved { get; }
        ChangeSet ChangeSet { get; }
        string CollectionTemplate { get; }
        string CollectionURI { get; }
        string ContentType { get; }
        string DisplayName { get; }
        string Description { get; }
        bool HasCollectionSecurity { get; }
        ManifestKind Kind { get; }
        IPublicationManifest ManifestToPublish { get; }
        SharingGroup Sharing { get; }
        bool ParticipantNotificationRequired { get; }
        DateTime PublicationDate { get; }
        string PublicationIdentifier { get; }
        IEnumerable<PublicationResult> Publications { get; }
        IEnumerable<PublicationReference> References { get; }
        IEnumerable<IRepositoryLocator> Repositories { get; }
        bool WasManifestLoaded { get; }
        IEnumerable<PublicationResult> GetNotifications(SharingParticipant sp);
        void SetPublications(IEnumerable<PublicationResult> existing);
        void ReportPublication(PublicationResultCollection result, SharingParticipant sp = null);
    }
}

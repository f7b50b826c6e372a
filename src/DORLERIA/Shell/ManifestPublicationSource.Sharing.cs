using System.Collections.Generic;
using DORLERIA.Changes;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;

namespace DORLERIA.Shell
{
    public partial class ManifestPublicationSource
    {
        public PublicationACL AccessControl => M.AccessControl;

        /// <summary>
        /// A manifest alone carries no content: there is no change set to publish (the source
        /// serves queries and recalls of what the manifest names).
        /// </summary>
        public ChangeSet ChangeSet => null;

        public string CollectionTemplate => M.GetPropertyText("CollectionTemplate");

        public bool HasCollectionSecurity => ManifestKindClassifier.HasCollectionSecurity(M.Template);

        public bool ParticipantNotificationRequired => ManifestKindClassifier.IsNotificationRequired(M.Template);

        /// <summary>
        /// The participants the manifest names.
        /// </summary>
        public SharingGroup Sharing => new SharingGroup().WithParticipants(M.Participants);

        /// <summary>
        /// The manifest was given, so it counts as loaded.
        /// </summary>
        public bool WasManifestLoaded => true;

        public IEnumerable<PublicationResult> GetNotifications(SharingParticipant sp) => M.GetNotifications(sp);

        public void SetPublications(IEnumerable<PublicationResult> existing) => M.SetPublications(existing, null);

        public void ReportPublication(PublicationResultCollection result, SharingParticipant sp = null) => M.SetPublications(result.Results, sp);
    }
}

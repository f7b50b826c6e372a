using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Common;

using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Security;
using DORLERIA.Streams;

using Security.Context;

namespace DORLERIA.Shell
{
    /// <summary>
    /// Publishes a publication source to its repositories, finds what was published for it, and
    /// recalls (detaches) publications.
    /// </summary>
    public static class DORLERIAPublisher
    {
        private static bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIA.Diagnostics.DORLERIAPublisherVerboseTraceFlag));

        private static void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", nameof(DORLERIAPublisher), message).WithData(data).Submit();
            }
        }

        #region publish

        /// <summary>
        /// Publishes the source's change set to each of its repositories, under its anchors,
        /// access control and publication identifier; the publications it supersedes are detached,
        /// and the results are reported to the source (and, for a manifest that notifies, to each
        /// of its participants) and to the publication manager.
        /// </summary>
        public static async Task<PublicationResultCollection> Publish(
            IPublicationSource source,
            ICertificateResolver resolver = null,
            IManifestCache cache = null,
            ISecurityContext attachmentsigner = null,
            IPublicationManager publications = null,
            ISecurityContext actor = null)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));

            actor = actor ?? source.Author ?? throw new ArgumentException("E4504-31: publication author required.");
            var repositories = source.Repositories?.ToList() ?? new List<IRepositoryLocator>();
            if (repositories.Count == 0)
            {
                throw new ArgumentException("E4504-32: publication " + source.PublicationIdentifier.Quote() + " names no repository.");
            }
            if (source.ChangeSet == null)
            {
                throw new ArgumentException("E4504-33: publication " + source.PublicationIdentifier.Quote() + " has no content to publish.");
            }

            var result = new PublicationResultCollection() { Results = new List<PublicationResult>() };
            var previous = source.Publications?.ToList() ?? new List<PublicationResult>();
            var locator = null as IStreamLocator;

            foreach (var repository in repositories)
            {
                Trace(Verbose, "M4504-34: publish " + source.PublicationIdentifier.Quote() + " to " + repository + " ...");

                var task = new PublishTask(source.ChangeSet, repository, actor, source.ContentType)
                    .WithAnchors(source.Anchors ?? Enumerable.Empty<byte[]>())
                    .WithAccessControl(source.AccessControl ?? new PublicationACL())
                    .WithPublicationIdentifier(source.PublicationIdentifier);
                task.DisplayName = source.DisplayName;
                if (attachmentsigner != null)
                {
                    task.WithAttachmentSigner(attachmentsigner);
                }

                var published = await task.Start();
                result.Results.Add(published);
                locator = locator ?? task.ChangeSetLocator;

                var superseded = PublicationOperations.GetSuperseeded(previous, published).ToList();
                if (superseded.Count != 0)
                {
                    Trace(Verbose, "M4504-35: detach " + superseded.Count + " superseded publication(s) ...");
                    await new DetachTask(actor).WithPublications(superseded).Start();
                }
            }

            // A collection with collection security (a conversation) gives its protection key to each of its
            // participants, so that their replication of the collection decodes what the others push.
            if (source.HasCollectionSecurity && source.Sharing != null)
            {
                foreach (var repository in repositories)
                {
                    var colsec = await DORLERIASecurityOperations.AcquireCollectionSecurity(actor, source.CollectionURI, repository);
                    await colsec.ApplySharingGroup(source.Sharing, resolver);
                    await colsec.Update();
                }
            }

            source.ReportPublication(result);
            foreach (var sp in GetParticipantsToNotify(source))
            {
                var notification = await Notify(source, sp, actor, locator, resolver);
                if (notification != null)
                {
                    source.ReportPublication(new PublicationResultCollection() { Results = new List<PublicationResult>() { notification } }, sp);
                }
            }

            if (publications != null && source.PublicationIdentifier != null)
            {
                await publications.Report(source.PublicationIdentifier, PublicationEventKind.Honored, source.ManifestToPublish.GetReportParameters(actor));
            }

            return result;
        }

        /// <summary>
        /// A message, and a manifest that notifies (a conversation), goes to each of its participants: its recipients,
        /// and its author, whose own message spooler then lists it as sent.
        /// </summary>
        private static IEnumerable<SharingParticipant> GetParticipantsToNotify(IPublicationSource source)
        {
            var notifies = source.Kind == ManifestKind.Message || source.ParticipantNotificationRequired;
            return notifies && source.Sharing != null ? source.Sharing.Participants.ToList() : Enumerable.Empty<SharingParticipant>();
        }

        /// <summary>
        /// Posts the published change set on the participant's channel (the anchor his message spooler searches, in
        /// his repositories). A participant that cannot be resolved fails the publication, unless invalid channels
        /// are ignored (<see cref="DORLERIA.Diagnostics.DORLERIAPublisherIgnoreInvalidChannelsTraceFlag"/>).
        /// </summary>
        private static async Task<PublicationResult> Notify(IPublicationSource source, SharingParticipant sp, ISecurityContext actor, IStreamLocator locator, ICertificateResolver resolver)
        {
            try
            {
                var cp = await DORLERIA.Messages.ChannelManager.GetChannelParameters(sp.UserName, resolver ?? throw new ArgumentNullException(nameof(resolver)));
                Trace(Verbose, "M4504-38: notify " + sp.UserName.Quote() + " of " + source.PublicationIdentifier.Quote() + " ...");
                return await new ChannelNotifyTask(cp, actor, locator, null) { PublicationIdentifier = source.PublicationIdentifier }.Start();
            }
            catch (Exception x) when (ClassTrace.IsTraceEnabled(typeof(DORLERIA.Diagnostics.DORLERIAPublisherIgnoreInvalidChannelsTraceFlag)))
            {
                Log.CreateWarning().WithHeader("W4504-39: participant " + sp.UserName.Quote() + " was not notified: " + x.Message).Submit();
                return null;
            }
        }

        #endregion

        #region query

        /// <summary>
        /// Finds the publications of the source in the repositories (the source's own when none
        /// are given): the records on its anchors, of its content type and, where the source has a
        /// publication identifier, of that identifier.
        /// </summary>
        public static async Task<PublicationResultCollection> Query(
            IPublicationSource source,
            IEnumerable<IRepositoryLocator> repositories = null,
            ISecurityContext actor = null)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));

            actor = actor ?? source.Author;
            var anchors = source.Anchors?.ToList() ?? new List<byte[]>();
            var pkey = source.PublicationIdentifier?.ToSHA256();
            var result = new PublicationResultCollection() { Results = new List<PublicationResult>() };

            if (anchors.Count == 0)
            {
                return result;
            }

            foreach (var repository in (repositories ?? source.Repositories ?? Enumerable.Empty<IRepositoryLocator>()).ToList())
            {
                var search = new SearchTask(repository, actor).WithAnchors(anchors);
                if (source.ContentType != null)
                {
                    search.WithContentType(source.ContentType);
                }

                var found = await search.Start();
                var records = PublicationOperations.ConvertSearchResult(found);

                if (pkey != null && found?.Manifests != null)
                {
                    var keys = found.Manifests
                        .Where(h => h.PublicationKey != null && ByteArrayComparer.CompareS(h.PublicationKey, pkey) == 0)
                        .Select(h => h.ContentKey)
                        .ToList();
                    records = records.Where(r => keys.Any(k => ByteArrayComparer.CompareS(k, r.ContentKey) == 0));
                }

                result.Results.AddRange(records);
            }

            Trace(Verbose, "M4504-36: query " + source.PublicationIdentifier.Quote() + " found " + result.Results.Count + " publication(s).");
            return result;
        }

        /// <summary>
        /// Finds the publications of a manifest.
        /// </summary>
        public static Task<PublicationResultCollection> Query(IPublicationManifest manifest, ISecurityContext actor)
        {
            return Query(new ManifestPublicationSource(manifest, actor), null, actor);
        }

        #endregion

        #region recall

        /// <summary>
        /// Detaches the publications from their anchors.
        /// </summary>
        public static async Task<PublicationResultCollection> Recall(IEnumerable<PublicationResult> results, ISecurityContext actor)
        {
            var list = results?.ToList() ?? new List<PublicationResult>();

            if (list.Count == 0)
            {
                return new PublicationResultCollection() { Results = new List<PublicationResult>() };
            }

            Trace(Verbose, "M4504-37: recall " + list.Count + " publication(s) ...");
            return await new DetachTask(actor).WithPublications(list).Start();
        }

        public static Task<PublicationResultCollection> Recall(PublicationResultCollection results, ISecurityContext actor)
        {
            return Recall(results?.Results, actor);
        }

        /// <summary>
        /// Detaches what a query finds published for the source.
        /// </summary>
        public static async Task<PublicationResultCollection> Recall(IPublicationSource source)
        {
            var found = await Query(source);
            return await Recall(found.Results, source.Author);
        }

        #endregion
    }
}

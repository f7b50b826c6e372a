/*
 * Publishes a change set to one repository as an asynchronous task. Callers set it up with the
 * fluent With* methods and then call Begin, which runs Work in the background. Work persists the
 * change set locally, serializes it to a locator and uploads the streams that Head returns. It
 * then writes a publication carrying the ACL, content type, index and anchors, and signs it with
 * AttachmentSigner. The outcome goes to SetComplete, with the task's exception on failure.
 */
using Common;

using DORLERIA.Changes;
using DORLERIA.Repositories;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Replication;
using DORLERIA.Streams;
using DORLERIA.Streams.IO;
using DORLERIA.Publications.Abstract;
using DORLERIA.Publications.Data;
using DORLERIA.Manifest;
using DORLERIA.Repositories.Data;
using DORLERIA.Security;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Security.Context;

namespace DORLERIA.Publications
{
    public class PublishTask : PublisherTask<PublicationResult>
    {
        /// <summary>
        /// The ACL starts empty, and each access call stores the value returned by WithEntry or
        /// Merge.
        /// </summary>
        private PublicationACL _acl;

        public PublicationACL AccessControl
        {
            get => _acl;
        }

        /// <summary>
        /// Attachment signer is the user whom publishes the change-set. If change-set is signed, this property
        /// will be used when uploading the change-set to repository
        /// </summary>
        public ISecurityContext AttachmentSigner { get; set; }

        /// <summary>
        /// Content payload. This change-set will be replicated to repositories.
        /// </summary>
        public ChangeSet ChangeSet { get; }

        /// <summary>
        /// Set during Work once the change set has been serialized, before any stream is uploaded.
        /// </summary>
        public IStreamLocator ChangeSetLocator { get; private set; }

        public string ContentIndex { get; private set; }

        public String ContentTypeAttachment { get; }

        public string DisplayName { get; set; }

        public string PublicationIdentifier { get; private set; }

        /// <summary>
        /// Stays null when WithToBeReplaced gets null; otherwise holds a materialized copy of the
        /// keys.
        /// </summary>
        protected Byte[][] ToBeReplaced { get; private set; }

        public PublishTask(
            ChangeSet cset,
            IRepositoryLocator repository,
            ISecurityContext security,
            String contenttype) : base(security, repository)
        {
            // A null change set is rejected at construction, so Work can use ChangeSet without a
            // check.
            ChangeSet = cset ?? throw new ArgumentNullException(nameof(cset));
            ContentTypeAttachment = contenttype;
            _acl = new PublicationACL();
        }

        public PublishTask WithAnchor(byte[] anchor)
        {
            AddAnchor(anchor);
            return this;
        }

        public PublishTask WithAnchors(IEnumerable<byte[]> anchors)
        {
            AddAnchors(anchors);
            return this;
        }

        public PublishTask WithAccess(string userorgroupname, String permission = null)
        {
            // A null permission means read access.
            var prm = PublicationPermission.read;

            // Enum.TryParse matches enum names case-sensitively here, so an unknown name throws
            // ArgumentException and leaves the ACL unchanged.
            if (permission != null && !Enum.TryParse(permission, out prm))
            {
                throw new ArgumentException("E4381-14: access permission " + permission.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
            }

            _acl = _acl.WithEntry(userorgroupname, prm);
            return this;
        }

        public PublishTask WithAccessControl(PublicationACL acl)
        {
            _acl = _acl.Merge(acl);
            return this;
        }

        public PublishTask WithAccessControl(string username, PublicationPermission permission)
        {
            _acl = _acl.WithEntry(username, permission);
            return this;
        }

        public PublishTask WithAttachmentSigner(ISecurityContext signer)
        {
            AttachmentSigner = signer;
            return this;
        }

        public PublishTask WithSignature()
        {
            return this;
        }

        public PublishTask WithPublicationIdentifier(string pid)
        {
            PublicationIdentifier = pid;
            return this;
        }

        public PublishTask WithToBeReplaced(IEnumerable<byte[]> contentkeys)
        {
            ToBeReplaced = contentkeys?.ToArray();
            return this;
        }

        public PublishTask WithContextIndex(string argument)
        {
            ContentIndex = argument;
            return this;
        }

        public override void Begin()
        {
            // Returns at once. Because Work is async, even the early content-type check fails
            // inside the task, so every failure reaches SetComplete as the task's exception, and
            // success passes null.
            Work().ContinueWith(t => SetComplete(t.Exception));
            return;
        }

        private async Task Work()
        {
            // Runs first, so a missing content type stops the task before anything is persisted or
            // uploaded.
            Check(ContentTypeAttachment != null, "E4381-15: content-type required.");

            IPublicationService publisher;
            // Both services are resolved for the same repository and security context.
            Repository.GetRepositoryService(out publisher, Security);

            IStreamRepositoryAsync repository;
            Repository.GetRepositoryService(out repository, Security);

            var pcset = await ChangeSet.PersistChangeSetToLocalCache();
            var pcsetlocator = await PublicationFactory.SerializeChangeSetToLocator(pcset);

            ChangeSetLocator = pcsetlocator;

            var scontents = pcset.ExtractStreamContents().ToList();
            // Collects one locator per stream content that resolves to one, plus the serialized
            // change set's own locator, so the change set is uploaded along with its streams.
            var locators = new[] {
                scontents.Select(sc => sc.GetStreamLocator()).OfType<IStreamLocator>(),
                new [] { pcsetlocator }
            }.SelectMany(e => e).ToList();

            var streamkeys = new LocatorEnumerator().WithLocators(locators).GetRepositoryStreams().Select(s => s.StreamKey).ToList();
            // The keys returned by Head replace the list, and only those are uploaded; when Head
            // returns none, no upload task starts.
            streamkeys = (await repository.Head(streamkeys)).ToList();

            if (0 < streamkeys.Count)
            {
                // Uploads run concurrently. A failed upload faults WhenAll and with it Work, so no
                // publication is written.
                var uploads = streamkeys.Select(s => new RepositoryStreamUploadTask(Repository, s, Security).Start()).ToArray();
                await Task.WhenAll(uploads);
            }

            var pmheader = new PublicationManifestHeader() {
                EncodedLocator = pcsetlocator.EncodedData,
                ContentType = "x-application/aonrpl-4271-07-03",
                PublicationKey = PublicationIdentifier?.ToSHA256()
            };

            // The factory builds the parameters from the header and ACL, then this task's content
            // type, index and anchors override them.
            var wparam = await PublicationFactory.GetPublicationWriteParameters(pmheader, _acl);
            wparam.ContentType = ContentTypeAttachment;
            wparam.AttachmentIndex = ContentIndex;
            wparam.Anchors = Anchors;

            this.Result = await publisher.Write(wparam, AttachmentSigner);
            // The persisted change set is attached after the write, so Result carries what was
            // actually uploaded.
            this.Result.ChangeSet = pcset;
        }

        /// <summary>
        /// Walks the container tree depth first. A change with stream content yields its locator
        /// when the source resolves against this repository, and emits a warning otherwise. Every
        /// element is cast to Change, so any other element type throws.
        /// </summary>
        private IEnumerable<IStreamLocator> EnumerateLocators(IChangeContainer container)
        {
            if (container is Change c && c.Content is IStreamContent sc)
            {
                IStreamLocator locator = LocatorFormatter.FromSourceString(sc.Source, Repository);

                if (locator != null)
                {
                    yield return locator;
                }
                else
                {
                    Warning(true, "W4381-06: content [" + sc?.ToString() + "] was not used.");
                }
            }
            else
            {
                // N/A
            }

            foreach (Change cc in container.Elements)
            {
                foreach (var locator in EnumerateLocators(cc))
                {
                    yield return locator;
                }
            }
        }
    }
}

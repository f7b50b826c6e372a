    /*
     * Maps a sharing-group definition onto certificates and a quorum record published under an
     * anchor, which is the SHA-256 of the collection URI. GetStatus and GetMemberStatus read the
     * quorum and the certificate attachments for that anchor and report them. Apply first makes
     * sure a quorum record exists and loads the existing certificates. It then gets the collection
     * protection key (CPK) from the caller's member entry, or creates it when a quorum owner sets
     * up an empty group. Next it lets the certificate collection mark entries for publishing or
     * concealment, and publishes before it detaches. Every operation depends on the settable
     * properties being assigned first.
     */
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading.Tasks;

    using Common;

    using DORLERIA.Changes;
    using DORLERIA.Exceptions;
    using DORLERIA.Repositories;
    using DORLERIA.Repositories.Data;
    using DORLERIA.Manifest;
    using DORLERIA.Publications;
    using DORLERIA.Publications.Data;
    using DORLERIA.Replication;
    using DORLERIA.Security.Collections;
    using DORLERIA.Security.Data;
    using DORLERIA.Security.Groups;

    using Security.Context;
    using Security.Exceptions;
    using Security.P4536;
    using Security.P4536.Data;

    using Serialization.BER;


namespace DORLERIA.Security
{
    /// <summary>
    /// Represents the mapping component of digidoc security group services.
    /// </summary>

    public class GroupSecurityMapper : IGroupSecurityMapper
    {


        /// <summary>
        /// Acquires the group security status.
        /// </summary>

        public async Task<GroupSecurityStatus> GetStatus()
        {
            var result = new GroupSecurityStatus();

            result.Anchor = this.Anchor;
            // Quorum stays null when no quorum record has been published for the anchor yet;
            // GetStatus never writes one.
            result.Quorum = await this.ReadGroupQuorum();

            var gcc = await this.ReadGroupCertificates();

            // The certificate conversions run concurrently, and Task.WhenAll keeps the results in
            // the order of gcc.Certificates.
            result.Certificates = (await this.ConvertCertificates(gcc)).ToList();

            return result;
        }


        /// <summary>
        /// Acquires the member status.
        /// </summary>

        public async Task<IGroupMemberStatus> GetMemberStatus()
        {
            // Each call searches the repository again; nothing is cached between calls.
            var existing = await this.ReadGroupCertificates();
            var mstatus = await this.ExtractMemberStatus(existing);

            return mstatus;
        }


        /// <summary>
        /// Applies a group definition to the current session.
        /// </summary>

        /// <param name="sgroup">
        /// The source group definition.
        /// </param>
        public async Task Apply(SharingGroup sgroup)
        {
            ICollectionProtectionKey? cpk = null;
            // Only a participant in the Owner role may apply a definition; Check throws
            // ApplicationException with the given code otherwise.
            var self = sgroup.GetParticipant(this.Actor.UserName);

            this.Check(self != null, "E4538-12: actor must be participant.");
            // The null-forgiving operator relies on the previous Check having thrown when self is
            // null.
            this.Check(self!.Role == SharingRole.Owner, "E4538-13: actor must be in owner-role.");

            // ensure quorum has been established:

            var quorum = await this.ReadGroupQuorum();

            // The first Apply on an anchor writes the quorum record, so its owners are the signers
            // of that new record.
            if (quorum == null)
            {
                quorum = await this.WriteGroupQuorum();
            }

            // read group certificates:

            var existing = await this.ReadGroupCertificates();

            // validate cpk availability/access to cpk if not owner:

            var memberstatus = await this.ExtractMemberStatus(existing);

            // Unavailable means no entry exists for the actor, "public" or "anonymous", so the CPK
            // cannot be recovered from certificates and must be created.
            if (!memberstatus.IsAvailable)
            {
                // we assume membership-secured group exists; so keep it simple:

                if (!quorum.OwnerUserNames.Contains(this.Actor.UserName))
                {
                    // Only a user named among the quorum owners may create the first CPK.
                    throw new CollectionInaccessibleException("E4539-18: group inaccessible.");
                }

                // double-check:

                if (!existing.IsEmpty)
                {
                    // Certificates exist but none of them is open to the actor; creating a fresh
                    // CPK here would split the group, so the call stops instead.
                    throw new CollectionInaccessibleException("E4536-09: group inaccessible.");
                }

                // generate initial cpk:

                var csp = new CollectionSecurityParameters();

                csp.CollectionURI = this.CollectionURI;
                csp.Repository = this.Repository;
                csp.AllowCreate = true;
                csp.Actor = this.Actor;

                // The last argument allows the collection security to be created when none exists;
                // its CPK is then encoded for every member published below.
                var colsec = await DORLERIASecurityOperations.AcquireCollectionSecurity(Actor, CollectionURI, Repository, true);

                cpk = colsec.CPK;
            }
            else
            {
                // Here the CPK comes from the status of the actor's own entry or of the "public"
                // or "anonymous" entry.
                cpk = memberstatus.CPK;
            }

            // compute changes temporarily:

            existing.Apply(this, sgroup);

            // A missing CPK aborts the call before anything is published or detached.
            this.Check(cpk != null, "E4539-20: CPK required.");

            // first publish new certificates:

            var topublish = existing.Certificates.Where(c => c.Action == GroupCertificateAction.Publish);
            // Both queries are deferred, so they see the actions that existing.Apply set just
            // above.
            var toconceal = existing.Certificates.Where(c => c.Action == GroupCertificateAction.Conceal);

            // apply changes:

            if (topublish.Any())
            {
                // The entries are published concurrently; if one fails, Task.WhenAll faults after
                // the others may already have been written.
                var tasks = topublish.Select(c => this.PublishEntry(c, cpk!));

                await Task.WhenAll(tasks);
            }

            // apply concealments:

            if (toconceal.Any())
            {
                // Concealment starts only after every publish task has finished, and each
                // concealed entry has all of its publication headers detached.
                var tasks = toconceal.Select(c => this.ConcealCertificate(c));

                await Task.WhenAll(tasks);
            }

            // done.
        }


        /// <summary>
        /// Obtains a certificate from the configured resolver.
        /// </summary>

        internal async Task<ISecurityContext> GetSecurity(string username, bool nothrow = false)
        {
            // Lookup errors are rethrown and a missing security context raises, unless nothrow is
            // set, in which case null is returned.
            if(this.Resolver == null)
            {
                throw new ArgumentException("E4536-10: certificate resolver unavailable.");
            }

            var rlookup = await this.Resolver.Lookup(username);

            if (rlookup.Error is Exception error)
            {
                // The nothrow path returns null despite the non-nullable return type, so callers
                // that pass true must test for null.
                if (nothrow) return null!;
                throw error;
            }

            if (rlookup.Security == null)
            {
                if (nothrow) return null!;
                throw new ApplicationException("E4537-06: certificate not found.");
            }

            return rlookup.Security;
        }


        /// <summary>
        /// Resolves a signing certificate.
        /// </summary>

        internal ISecurityContext ResolveSigner(string username)
        {
            // This blocks on GetSecurity with nothrow set, so lookup errors and unknown users
            // yield null; a missing Resolver still throws, wrapped in an AggregateException by
            // Result.
            return this.GetSecurity(username, true).Result;
        }


        /// <summary>
        /// Reads forward from the anchor, filtered to the quorum content type. The owners are the
        /// user names of the signatures on the first record found.
        /// </summary>
        private async Task<GroupQuorumData?> ReadGroupQuorum()
        {
            this.Repository.GetRepositoryService(out IPublicationService publisher, this.Actor);

            var rparam = new PublicationReadParameters();

            rparam.Forward = true;
            rparam.AnchorKey = this.Anchor;
            rparam.ContentType = this.GroupQuorumACT;

            var enumerator = publisher.Read(rparam);

            // Only the first record of the first batch counts; any later quorum records on the
            // anchor are ignored.
            var record = (await enumerator.ReadNext(0)).FirstOrDefault();

            if (record != null)
            {
                var result = new GroupQuorumData();

                result.RefersToAnchorKey = record.ContentKey;

                result.OwnerUserNames = record.Signatures.Select(s => s.UserName).ToList();

                return result;
            }
            
            return null;
        }

        private async Task<GroupQuorumData?> WriteGroupQuorum()
        {
            this.Repository.GetRepositoryService(out IPublicationService publisher, this.Actor);

            // A fresh random 32-byte content key is used for each record.
            var contentkey = new byte[32]; RandomNumberGenerator.Create().GetBytes(contentkey);

            var wparam = new PublicationWriteParameters();

            wparam.Anchors = new[] { this.Anchor }.ToList();
            wparam.ContentType = GroupQuorumACT;
            wparam.ContentKey = contentkey;
            wparam.AttachmentIndex = "$";

            var presult = await publisher.Write(wparam);

            // The returned quorum comes from reading it back, so its owner list is the set of
            // signatures the repository stored with the record.
            var result = await this.ReadGroupQuorum();

            return result;
        }

        private async Task<GroupCertificateCollection> ReadGroupCertificates()
        {
            // Searches by the certificate content type and the anchor, using a new access context
            // built for the actor.
            var searcher = new SearchTask(this.Repository, this.RAC);

            var sresult = await searcher.WithContentType(GroupCertificateAttachmentContentType).WithAnchor(this.Anchor).Start();

            // ConvertToGroupCertificate yields zero or one entry per manifest, so headers that
            // cannot be parsed drop out here.
            var certificates = sresult.Manifests.SelectMany(ConvertToGroupCertificate).ToArray();

            var result = new GroupCertificateCollection().WithCertificates(certificates);

            return result;
        }


        private async Task<PublicationResult> PublishCertificate(GroupCertificateEntry c, ICollectionProtectionKey cpk)
        {
            // The change set holds the encoded certificate plus the CPK, either wrapped for the
            // member or as raw key bytes.
            var cset = await this.PopulateCertificateChangeSet(c, cpk);
            var ptask = new PublishTask(cset, this.Repository, this.Actor, GroupCertificateAttachmentContentType);

            // The member named in the entry gets read permission, and the same name is used as the
            // context index.
            ptask = ptask.WithAccessControl(c.UserName, PublicationPermission.read);
            ptask = ptask.WithContextIndex(c.UserName);
            ptask = ptask.WithAnchor(this.Anchor);

            var presult = await ptask.Start();

            return presult;
        }

        private async Task<PublicationResultCollection> ConcealCertificate(GroupCertificateEntry c)
        {
            // Every header of the entry becomes a publication result, and all of them are detached
            // in one task.
            var prlist = c.AllHeaders.Select(p => PublicationOperations.ConvertPublicationHeaderToResult(p, this.Repository));
            var dtask = new DetachTask(this.Actor).WithPublications(prlist);
            var dresult = await dtask.Start();

            // done.
            return dresult;
        }


        private async Task<PublicationResult> PublishEntry(GroupCertificateEntry c, ICollectionProtectionKey cpk)
        {
            var presult = await this.PublishCertificate(c, cpk);

            // Group entries are also registered through GroupCertificateSupplier with the same
            // encoded certificate. That result is discarded; the caller receives only the publish
            // result.
            if (c.IsGroup)
            {
                // also publish 'generic' membership:

                var sresult = await GroupCertificateSupplier.RegisterGroupCertificate(this.Repository, this.Actor, c.EncodedCertificate);
            }

            // done.
            return presult;
        }


        private async Task<PublicationResultCollection?> ConcealEntry(GroupCertificateEntry c)
        {
            PublicationResultCollection? result = null;

            if (c.IsGroup)
            {
                Log.Restraint("E4964-03: TODO: apply group membership");
            }
            else
            {
                result = await this.ConcealCertificate(c);
            }

            return result;
        }


        private async Task<ChangeSet> PopulateCertificateChangeSet(GroupCertificateEntry c, ICollectionProtectionKey cpk)
        {
            // The admission manifest records the author, the group URI and the member;
            // certificate.bin is always included.
            var manifest = XmlManifestFactory.Create("GroupMemberAdmission");

            manifest.SetPropertyText("Author", this.Actor.UserName);
            manifest.SetPropertyText("GroupURI", this.CollectionURI);
            manifest.SetPropertyText("Member", c.UserName);

            var encodedgmc = c.EncodedCertificate;
            var csbuilder = new PublicationChangeSetBuilder(manifest);

            csbuilder.WithContent("certificate.bin", encodedgmc);

            if (c.IsBuiltInGroup == false)
            {
                // The entry's security context is awaited here, and the null-forgiving operator
                // assumes resolution succeeded.
                var recipient = await c.Security;
                var usercertificate = recipient!.GetX509Certificate2();
                // For ordinary entries the CPK is encoded for the member's X.509 certificate and
                // stored as cryptogram.bin.
                var cryptogram = CPK_4536.Encode(cpk, usercertificate);

                csbuilder.WithContent("cryptogram.bin", cryptogram);
            }
            else
            {
                // For built-in groups the key bytes go into cpk.bin; only an ISymmetricKeyHandle
                // can supply them, and any other CPK type throws.
                if(cpk is global::Security.Interfaces.ISymmetricKeyHandle cpkhandle)
                {
                    csbuilder.WithContent("cpk.bin", cpkhandle.GetKey());
                }
                else
                {
                    throw new NotSupportedException("E4963-09: CPK was not exportable.");
                }
            }

            var result = csbuilder.Result;

            return result;
        }

        private async Task<IGroupMemberStatus> ExtractMemberStatus(GroupCertificateCollection existing)
        {
            // This is the first method in Apply and GetMemberStatus that needs ManifestCache; both
            // checks throw ArgumentException.
            if (this.ManifestCache == null)
            {
                throw new ArgumentException("E4536-11: manifest cache required.");
            }

            if (this.Actor == null)
            {
                throw new ArgumentException("E4645-05: group security actor required.");
            }

            // try 'actor-name', 'public', 'anonymous' entry:

            var actornames = new string[] { this.Actor.UserName, "public", "anonymous" };
            // The array order sets the precedence: the actor's own entry wins, then "public", then
            // "anonymous". TryGetEntry misses are removed by OfType.
            var gc = actornames.Select(a => existing.TryGetEntry(a)).OfType<GroupCertificateEntry>().FirstOrDefault();

            if (gc != null)
            {
                var mstatus = await gc!.GetStatus();

                return mstatus;
            }
            else
            {
                // Apply treats this Unavailable status as a request to set up the first CPK.
                return new GroupMemberStatus(GroupMemberDisposition.Unavailable);
            }
        }


        private Task<GroupCertificateStatus[]> ConvertCertificates(GroupCertificateCollection gcc)
        {
            // ConvertCertificate is applied to each certificate, and the tasks run concurrently.
            var tasks = gcc.Certificates.Select(this.ConvertCertificate);

            return Task.WhenAll(tasks);
        }

        private async Task<GroupCertificateStatus> ConvertCertificate(GroupCertificateEntry gcentry)
        {
            var mstat = await gcentry.GetStatus();
            var result = new GroupCertificateStatus();

            result.UserName = gcentry.UserName;
            result.PublicationTime = gcentry.PublicationTime;
            result.Data = mstat!.Data;

            // This assumes both the status and its Data are present; there is one role per
            // assertion, kept in assertion order.
            result.Roles = mstat!.Data!.Assertions.Select(a => a.Role).ToArray();

            return result;
        }


        /// <summary>
        /// Being an iterator, the constructor runs only when ReadGroupCertificates enumerates it
        /// through ToArray. Any exception it throws is swallowed, so a malformed header yields
        /// nothing.
        /// </summary>
        private IEnumerable<GroupCertificateEntry> ConvertToGroupCertificate(PublicationManifestHeader header)
        {
            GroupCertificateEntry? result = null;

            try
            {
                result = new GroupCertificateEntry(this, header);
            }
            catch (Exception)
            {
                // invalid GCert structure:
            }

            if (result != null)
            {
                yield return result;
            }
        }

        private bool IsGroupAdministrator(GroupCertificateEntry certificate)
        {
            // This compares the underlying integer values, so Administrator and any role with a
            // higher value pass.
            var ok = ((int)certificate.Role) >= ((int)SecurityRole.Administrator);

            return ok;
        }


        #region services (diagnostics, param-checking, etc. )


        /// <summary>
        /// The flag is looked up on every access, so tracing can be switched on at runtime.
        /// </summary>
        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(GroupSecurityMapper));


        /// <summary>
        /// Represents a human readable (short) description of the current resource object.
        /// </summary>

        public override string ToString() => this.GetType().Name;


        /// <summary>
        /// With Conditional("DEBUG"), calls are removed from non-DEBUG builds together with the
        /// evaluation of their arguments.
        /// </summary>
        [Conditional("DEBUG")]
        protected void Trace(bool condition, string message, params object?[]? data)
        {
        }

        [Conditional("DEBUG")]
        protected void Trace(bool condition, LogSeverity severity, string message, params object?[]? data)
        {
            if (false == condition)
            {
                return;
            }

            // The header pads the type name (from ToString) to 30 characters, followed by the
            // message.
            var log = Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message);

            log = log.WithData(data);

            log.Submit();
        }

        [Conditional("DEBUG")]
        protected void Warning(bool condition, string message, params object?[]? data)
        {
            if (false == condition)
            {
                return;
            }

            var log = Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message);

            log = log.WithData(data);

            log.Submit();
        }

        /// <summary>
        /// Check is not conditional; it throws ApplicationException in every build.
        /// </summary>
        protected void Check(bool condition, string message)
        {
            if (false == condition)
            {
                throw new ApplicationException(message);
            }
        }


        #endregion

        #region props

        /// <summary>
        /// The anchor is recomputed on each access, so one URI always maps to one anchor shared by
        /// the quorum and the certificates.
        /// </summary>
        public byte[] Anchor => CollectionURI.ToSHA256();

        public string GroupCertificateAttachmentContentType => "quasadex/group-cert-4535-09";

        public string GroupQuorumACT => "quasadex/group-quorum-4538-05";

        public IRepositoryLocator? Repository { get; set; }

        public string CollectionURI { get; set; }

        public ISecurityContext? Actor { get; set; }

        public IManifestCache? ManifestCache { get; set; }

        public ICertificateResolver? Resolver { get; set; }

        /// <summary>
        /// A new access context is built on each access, and it assumes Actor has been set.
        /// </summary>
        public IRepositoryAccessContext RAC => new SimpleRepositoryAccessContext(this.Actor!);


        #endregion

    } // GroupSecurityMapper
} // namespace

/*
 * Runs an event-driven state machine per collection that finds the collection protection key in a
 * repository, or creates and publishes one. An acquire starts a search anchored at a hash of the
 * collection URI. Each returned manifest is checked for an entry named after the acting user, and
 * that entry is decrypted with the user's certificate. Found keys are registered in a shared map,
 * and the newest one becomes active. When the search completes, the state moves to Ready,
 * Creating, Failed or NotFound, and entering any of these except Creating releases the waiting
 * callers. Creating and Updating publish one cryptogram per participant, detach superseded
 * publications, and then search again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

using Common;
using Common.Stateful;

using Security.Context;

using Serialization.BER;

using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Replication;
using DORLERIA.Security.Data;
using DORLERIA.Streams;
using DORLERIA.Streams.IO.Contexts;
using DORLERIA.Validation;

namespace DORLERIA.Security.Collections
{
    internal class CollectionSecurity : StatefulObject, ICollectionSecurity
    {
        // fields
        private readonly Lazy<ParticipantCollection> _pcol;
        /// <summary>
        /// Acquire callers parked while a search or creation runs; CompleteWaiters finishes all of
        /// them together.
        /// </summary>
        private readonly WaitableEventQueue<AcquireEvent> _acquirewaiters;
        /// <summary>
        /// Every key decrypted so far, keyed by key identifier; it is locked because
        /// GetProtectionKeys reads it outside the event handlers.
        /// </summary>
        private readonly Dictionary<string, CollectionProtectionKey> _cpkmap;
        /// <summary>
        /// Update callers parked while a republication runs.
        /// </summary>
        private readonly WaitableEventQueue<UpdateEvent> _updatewaiters;
        /// <summary>
        /// The search record that Ready will carry; CpkRegister sets it and ProcessSearchComplete
        /// reads it.
        /// </summary>
        private CollectionSecurityResult _activateresult;
        /// <summary>
        /// The active key: the registered key with the latest publication time, or the freshly
        /// created key while it is being published.
        /// </summary>
        private CollectionProtectionKey _cpk;

        // struct
        protected byte[] AnchorKey { get; }

        // members
        protected bool AllowCreate { get; private set; }

        public ICollectionProtectionKey CPK => _cpk;

        public string CollectionURI => Parameters.CollectionURI;

        public int ID { get; }

        /// <summary>
        /// Fetched again from the acting context on every access, and null when there is no
        /// context.
        /// </summary>
        protected X509Certificate2 Certificate { get => Security?.GetX509Certificate2(false); }

        protected CollectionSecurityParameters Parameters { get; }

        public ParticipantCollection Participants { get => _pcol.Value; }

        /// <summary>
        /// Null unless the instance is in Ready.
        /// </summary>
        public DateTime? PublicationTime => (State as Ready)?.Status?.Publication?.PublicationTime;

        public IRepositoryLocator Repository => Parameters.Repository;

        public ISecurityContext Security => Parameters.Actor;

        protected SecurityDataSerializer Serializer => new SecurityDataSerializer();

        /// <summary>
        /// Set on entering Creating and never cleared, so each instance tries key creation at most
        /// once; later empty searches end in NotFound or Failed instead.
        /// </summary>
        protected bool WasCreateAttempted { get; private set; } = false;

        /// <summary>
        /// Set only by ProcessAllocateKey when a new key is generated.
        /// </summary>
        public bool WasKeyCreated { get; private set; } = false;

        // constructor
        public CollectionSecurity(CollectionSecurityParameters p)
        {
            Require(p.CollectionURI != null, "E4528-01: collection-uri required.");
            Require(p.Repository != null, "E4942-10: repository required.");

            // struct
            Parameters = p ?? throw new ArgumentNullException(nameof(p));
            ID = ObjectIDFactory.Allocate();

            // Searches and publications find the collection by this hash of its URI, not by the
            // URI itself.
            AnchorKey = CollectionURI.ToSHA256();

            // init members
            _cpkmap = new Dictionary<string, CollectionProtectionKey>();
            // Participants are only built from the resolver on first use.
            _pcol = new Lazy<ParticipantCollection>(() => new ParticipantCollection(Parameters.Resolver));
            _acquirewaiters = new WaitableEventQueue<AcquireEvent>();
            _updatewaiters = new WaitableEventQueue<UpdateEvent>();

            // add event handlers
            AddHandler<AcquireEvent>(ProcessAcquire);

            AddHandler<AllocateKeyEvent>(ProcessAllocateKey);

            AddHandler<SearchStartEvent>(ProcessSearchStart);
            AddHandler<SearchResultEvent>(ProcessSearchResult);
            AddHandler<SearchCompleteEvent>(ProcessSearchComplete);

            AddHandler<PublishStartEvent>(ProcessPublishStart);
            AddHandler<PublishCompleteEvent>(ProcessPublishComplete);

            AddHandler<UpdateEvent>(ProcessUpdate);

            AddHandler<ErrorEvent>(ProcessError);
        }

        // object interface
        public override string ToString() => GetType().Name + "(" + ID + ")";

        // type statics
        protected override bool ShowEvents => base.ShowEvents || ClassTrace.IsTraceEnabled(typeof(DORLERIACollectionSecurityEventsTraceFlag));

        protected override bool ShowState => false;

        protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIACollectionSecurityTraceFlag));

        // methods
        protected void Check(bool condition, string message = null)
        {
            // Broken internal invariants raise ApplicationException, while Require reports bad
            // arguments as ArgumentException.
            if(!condition)
            {
                throw new System.ApplicationException(message ?? "M4394-07: collection security check.");
            }
        }

        protected void Require(bool condition, string message)
        {
            if(!condition)
            {
                throw new ArgumentException(message);
            }
        }

        protected override void OnEnterState(StateBase snew)
        {
            // Entering a state starts its work by queuing an event rather than doing it inline, so
            // each step runs as a separate event after the transition.
            base.OnEnterState(snew);

            if(State is Searching)
            {
                QueueEvent(new SearchStartEvent());
            }
            else if(State is Creating)
            {
                // Creating is reached only when no key was registered, because any registered key
                // sends the search to Ready.
                Check(_cpk == null);

                WasCreateAttempted = true;

                QueueEvent(new AllocateKeyEvent());
            }
            else if(State is Ready ready)
            {
                Trace(Verbose, "M4501-04: collection " + CollectionURI.Quote() + " CPK " + _cpk.KeyIdentifier + " found.");
                // Every parked Acquire and Update completes with the active record's status.
                CompleteWaiters(status: ready.Status);
            }
            else if(State is Updating updating)
            {
                Check(CPK != null, "E4396-07: collection protection key required.");

                QueueEvent(new PublishStartEvent());
            }
            else if(State is NotFound notfound)
            {
                // Reached when the search found no key and reported no error, and creation was
                // either not allowed or already tried.
                Exception error = new FileNotFoundException("E4395-12: collection protection key was not found.");
                CompleteWaiters(error: error);
            }
            else if(State is Failed failed)
            {
                CompleteWaiters(error: failed.Error);
            }
        }

        // handlers
        private void ProcessAcquire(AcquireEvent e)
        {
            bool pending = false;
            Exception error = null;

            try
            {
                // Only an idle, missing or failed instance starts a new search; the AllowCreate of
                // the acquire that starts it governs that search, and flags of callers joining
                // mid-search are ignored.
                if(State is Initial || State is NotFound || State is Failed)
                {
                    AllowCreate = e.AllowCreate;
                    SetState(new Searching());
                }

                if(State is Searching || State is Creating)
                {
                    // A queued event is left for CompleteWaiters; if Enqueue returns false, it is
                    // completed below instead.
                    pending = _acquirewaiters.Enqueue(e);
                }
                else if(State is Ready ready)
                {
                    e.Result = ready.Status;
                }
                else
                {
                    // Acquire during Updating is rejected rather than queued.
                    throw new InvalidOperationException("E4394-02: cannot acquire in state [" + State + "].");
                }
            }
            catch(Exception x)
            {
                error = x;
            }

            // Each event is completed once: either here, or later by CompleteWaiters if it was
            // queued.
            if(!pending)
            {
                e.Complete(error);
            }
        }

        private void ProcessAllocateKey(AllocateKeyEvent e)
        {
            if(State is Creating)
            {
                // The new key becomes active at once; PublishStartEvent publishes it, and the
                // search that follows confirms it from the repository.
                _cpk = CollectionProtectionKey.CreateNew();
                Trace(Verbose, "M4441-13: collection protection-key " + _cpk.KeyIdentifier.To20String() + " created.");
                
                WasKeyCreated = true;

                QueueEvent(new PublishStartEvent());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessUpdate(UpdateEvent e)
        {
            bool pending = false;
            Exception error = null;

            try
            {
                if(State is Ready active)
                {
                    // With nothing pending, the update completes at once without a status and the
                    // state stays Ready.
                    if(Participants.IsUpdatePending)
                    {
                        // Updating keeps the previous Ready so publishing can detach records
                        // superseded by its search result.
                        SetState(new Updating(active));
                        pending = _updatewaiters.Enqueue(e);
                    }
                    else
                    {
                        Trace(Verbose, "M4527-17: collection security is up-to-date.");
                    }
                }
                else
                {
                    throw new InvalidOperationException("E4396-06: cannot update in state [" + State + "].");
                }
            }
            catch(Exception x)
            {
                error = x;
            }

            if(!pending)
            {
                e.Complete(error);
            }
        }

        private void ProcessSearchStart(SearchStartEvent e)
        {
            try
            {
                // The search runs in the background; its continuation queues SearchResultEvents
                // and one SearchCompleteEvent, or an ErrorEvent if the search task faulted.
                new SearchTask(Repository, Security).WithContentType("x-application/colsec-4394-10-01").WithAnchor(AnchorKey).Start().ContinueWith(t => SearchCompleted(t, e));
            }
            catch(Exception x)
            {
                QueueEvent(new ErrorEvent(x));
            }
        }

        private void ProcessSearchResult(SearchResultEvent e)
        {
            if(State is Searching)
            {
                CpkRegister(e.Result);
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessSearchComplete(SearchCompleteEvent e)
        {
            if(State is Searching)
            {
                // Order matters: a registered key wins even when the search reported an error, and
                // creation is tried before an error is reported. For example, a first acquire with
                // creation allowed on an empty repository has no record and no attempt yet, so it
                // goes to Creating. The search after publishing then ends in Ready, or in NotFound
                // if the key is not returned.
                if(_activateresult != null)
                {
                    SetState(new Ready(_activateresult));
                }
                else if(AllowCreate && !WasCreateAttempted)
                {
                    SetState(new Creating());
                }
                else if(e.Error != null)
                {
                    SetState(new Failed(e.Error));
                }
                else
                {
                    SetState(new NotFound());
                }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessPublishStart(PublishStartEvent e)
        {
            try
            {
                // The acting context is added to the participants before each publication, and the
                // follow-up search only decrypts the entry named after this user.
                Participants.Add(Security);
                // Only an update has a previous search result; when creating, preceding is null.
                PublicationSearchResult preceding = (State as Updating)?.Previous?.Status.SearchResult;
                PublishWork(preceding).ContinueWith(PublishCompleted);
            }
            catch(Exception x)
            {
                QueueEvent(new ErrorEvent(x));
            }
        }

        private void ProcessPublishComplete(PublishCompleteEvent e)
        {
            if((State is Creating) || (State is Updating))
            {
                // After publishing, the instance searches again, so Ready is always reached from
                // what the repository returns.
                SetState(new Searching());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessError(ErrorEvent e)
        {
            // An error arriving while already Failed is only reported, so the first recorded error
            // is kept.
            if(State is Failed)
            {
                ReportUnhandledEvent(e);
            }
            else
            {
                SetState(new Failed(e.Error.PruneToSignificant()));
            }
        }

        // ICollectionSecurity
        public Task<CollectionSecurityStatus> AcquireProtectionKey(bool allowcreate) => QueueEvent(new AcquireEvent(allowcreate)).Task;

        public async Task<CollectionProtectionKeySet> GetProtectionKeys()
        {
            // Acquires without creation; if that task faults, the await rethrows its exception.
            await AcquireProtectionKey(false);

            CollectionProtectionKeySet result = new();

            lock(_cpkmap)
            {
                // Returns a snapshot of every registered key, not only the active one.
                result.CPKs = _cpkmap.Values.OfType<ICollectionProtectionKey>().ToList();
            }

            return result;
        }

        public Task<CollectionSecurityStatus> Update() => QueueEvent(new UpdateEvent()).Task;

        // decode protected cpk
        private CollectionProtectionKey DecodeProtectedCryptogram(Change item)
        {
            byte[] content = ReadFileContent(item);
            // Decrypts with the acting user's certificate, so only entries encrypted for that
            // certificate can load.
            CollectionProtectionKey cpk = CPK_4536.Decode(content, Certificate);
            return cpk;
        }

        // encode protected cpk
        private Change GenerateParticipantCryptogram(ISecurityContext participant)
        {
            Change result;

            CryptogramContent content = new();
            content.Algorithm = CollectionProtectionKey.DefaultProtectionAlgorithm;
            content.KeyMaterial = _cpk.GetKeyMaterial();

            // Each participant gets a CMS envelope for its own certificate, stored as a file named
            // by its user name; a participant without a certificate raises NotSupportedException.
            X509Certificate2 cert = participant.GetX509Certificate2(false);
            if(cert != null)
            {
                byte[] safe = CPK_4536.Encode(_cpk, cert);
                Trace(Verbose, "M4394-09: collection security CMS:", new object[] { BERNode.Parse(safe).ToPrettyString() });

                MemoryStream memory = new (safe);
                result = ChangeSetFactory.File(participant.UserName, new AdHocStreamContent(memory, true));
            }
            else
            {
                throw new NotSupportedException("E4394-08: security argument [" + participant + "] was not supported.");
            }

            return result;
        }

        // search result
        private void SearchCompleted(Task<PublicationSearchResult> task, SearchStartEvent trigger)
        {
            try
            {
                // A faulted search is rethrown and turned into an ErrorEvent, which leads to
                // Failed.
                Exception x = task.Exception;

                if(x != null)
                {
                    throw x.PreserveStackTrace();
                }

                SearchResultExtract(trigger, task.Result);
            }
            catch(Exception x)
            {
                x = x.PruneToSignificant();
                Warning(Verbose, "W4942-09: collection security search failed: " + x.Message, x);

                QueueEvent(new ErrorEvent(x));
            }
        }

        private void SearchResultExtract(SearchStartEvent trigger, PublicationSearchResult argument)
        {
            int count = 0;
            Exception error = null;

            try
            {
                Trace(Verbose, "M4394-03: collection " + AnchorKey.To7String() + " CPK search returned " + argument.Manifests.Count() + " attachment(s):",
                    argument.Publications.ToDebugString(),
                    argument.Manifests.ToDebugString()
                );

                // Each manifest is tried on its own; one without a usable entry for this user
                // yields null and is skipped, so count is the number of manifests that produced a
                // key.
                foreach(PublicationManifestHeader mpub in argument.Manifests)
                {
                    CollectionSecurityResult result = new();
                    // Every result from one search shares the same search result object;
                    // CpkRegister compares it, and publishing later uses it to find superseded
                    // records.
                    result.SearchResult = argument;

                    CollectionProtectionKey cpk = TryLoadProtectionKey(mpub, out ChangeSet cset);

                    if(cpk != null)
                    {
                        Trace(Verbose, "M4395-10: collection protection-key " + cpk.KeyIdentifier.To20String() + " was found.",
                            cset.ToDebugString(),
                            new { Security?.UserName, repository = Repository?.Location, CollectionURI, cpk.KeyIdentifier }.ToDebugString()
                        );

                        result.ChangeSet = cset;
                        result.IsAvailable = true;
                        result.Publication = mpub;
                        result.CPK = cpk;
                        // Participant entries of the change set are carried along so Participants
                        // can be brought up to date in CpkRegister.
                        result.PCInfos = ExtractPCInfos(cset).ToList();

                        QueueEvent(new SearchResultEvent(result));

                        ++count;
                    }
                }

                if(count == 0)
                {
                    Warning(Verbose, "M4395-11: collection protection-key was NOT found in " + argument.Manifests.Count() + " manifest(s):",
                        new { Security?.UserName, repository = Repository?.Location, CollectionURI }.ToDebugString()
                    );
                }
            }
            catch(Exception x)
            {
                Warning(true, "E4396-05: collection protection search result processing error:", x);
                error = x;
            }

            // send search complete
            QueueEvent(new SearchCompleteEvent(trigger, error));
        }

        private IEnumerable<ParticipantCryptogramInfo> ExtractPCInfos(ChangeSet cset)
        {
            List<ParticipantCryptogramInfo> result = new();

            // Expects two levels: top-level entries named by a valid common name, each holding
            // files whose names decode from Base32 to exactly 20 bytes. Any other entry is
            // ignored.
            foreach(Change upo in cset.Elements)
            {
                if(UserNameValidator.IsValidCommonName(upo.Name))
                {
                    foreach(Change file in upo.Elements)
                    {
                        if((file.Kind == Template.file) && Base32Encoding.TryGetBytes(file.Name, out byte[] kid) && 20 == kid.Length)
                        {
                            // For example, container C holding file F gives the user name C/F.
                            string username = upo.Name + "/" + file.Name;
                            // The identifier is the decoded bytes re-encoded by ToBase32, not the
                            // file name as written.
                            string keyidentifier = kid.ToBase32();

                            ParticipantCryptogramInfo info = new ()
                            {
                                UserName = username,
                                KeyIdentifier = keyidentifier,
                                Container = upo,
                                Cryptogram = file,
                            };

                            result.Add(info);
                        }
                    }
                }
            }

            return result;
        }

        private CollectionProtectionKey TryLoadProtectionKey(PublicationManifestHeader mpub, out ChangeSet cset)
        {
            string username;
            
            CollectionProtectionKey result = null;
            RepositoryReadContext context = null;
            cset = null;

            try
            {
                context = new RepositoryReadContext() { Security = Security }.WithRepository(Repository);
                cset = PublicationLoader.LoadPublicationChangeSet(mpub, Repository);
                username = Security.UserName;

                Trace(Verbose, "M4395-13: collection security search key " + username.Quote() + " from " +  mpub.PublicationTime.ToString("O") + ":",
                    cset.ToDebugString()
                );

                // The entry is looked up by the acting user's name. A publication without it
                // returns null, and so does one whose loading or decryption throws, since errors
                // are only logged here.
                Change content = cset.ExtractChange(Security.UserName);
                if(content != null)
                {
                    result = DecodeProtectedCryptogram(content);
                }
                else
                {
                    // this is normal for publications that don't contain the specified content
                }
            }
            catch (Exception x)
            {
                Warning(true, "W4395-08: collection security publication retrieval error.", x);
            }
            finally
            {
                context?.Dispose();
            }

            return result;
        }

        // publish
        private async Task<ChangeSet> GenerateChangeSet()
        {
            ChangeSet result = ChangeSetFactory.CreateChangeSet();

            // cryptograms
            List<Change> cryptograms = await Participants.GetCryptogramFiles(GenerateParticipantCryptogram);
            result = result.WithElements(cryptograms);

            Trace(Verbose, "M4394-06: @GenerateChangeSet:",
                result.ToDebugString()
            );

            return result;
        }

        private async Task<PublicationResult> PublishWork(PublicationSearchResult psr)
        {
            ChangeSet cset = await GenerateChangeSet();
            // Published with the same content type and anchor that the search uses, under the
            // participants' access control, so the follow-up search can find it.
            PublicationResult result = await new PublishTask(cset, Repository, Security, "x-application/colsec-4394-10-01").WithAccessControl(Participants.GetAccessControl()).WithAnchor(AnchorKey).Start();

            // remove replaced publications
            IEnumerable<PublicationResult> todetach = PublicationOperations.GetSuperseeded(psr, result);

            if(todetach.Any())
            {
                await new DetachTask(Security).WithPublications(todetach).Start();
            }

            Trace(Verbose, "M4525-27: collection security " + (todetach.Any() ? "updated " + todetach.Count() + " record(s)" : "created") + ".",
                cset.ToDebugString()
            );

            return result;
        }

        private void PublishCompleted(Task<PublicationResult> task)
        {
            // A fault becomes an ErrorEvent; success queues PublishCompleteEvent, which returns
            // Creating or Updating to Searching.
            if(task.Exception == null)
            {
                QueueEvent(new PublishCompleteEvent(task.Result));
            }
            else
            {
                QueueEvent(new ErrorEvent(task.Exception));
            }
        }

        // helpers
        private void CpkRegister(CollectionSecurityResult result)
        {
            string keyidentifier;

            CollectionProtectionKey cpk = result.CPK;
            keyidentifier = cpk.KeyIdentifier;

            lock(_cpkmap)
            {
                // A key seen again does not change which key is active, but a newer record of the
                // active key replaces its search result.
                if(_cpkmap.TryGetValue(keyidentifier, out _))
                {
                    // Only the active key's record is replaced: when none exists, when it comes
                    // from another search, or when the new one is newer. For example, a repeat
                    // search returning the active key with a later publication time replaces the
                    // old record.
                    if((_cpk != null) && (_cpk.KeyIdentifier == keyidentifier) && ((_activateresult == null) || (_activateresult.SearchResult != result.SearchResult) || (_activateresult.Publication.PublicationTime < result.Publication.PublicationTime)))
                    {
                        _activateresult = result;
                    }
                }
                else
                {
                    _cpkmap.Add(keyidentifier, cpk);

                    // track latest and associated search result
                    if ((_cpk == null) || (_cpk.PublicationTime < cpk.PublicationTime))
                    {
                        _cpk = cpk;
                        _activateresult = result;
                        Trace(Verbose, "M4707-17: CPK (" + keyidentifier.To20String() + ") activated.");
                    }
                    else
                    {
                        // A key that is not the latest still supplies a record when none exists,
                        // so the search can reach Ready without changing the active key.
                        _activateresult = _activateresult ?? result;
                        Trace(Verbose, "M4707-16: CPK (" + keyidentifier.To20String() + ") registered.");
                    }
                }
            }

            // Participants are updated from every result, including keys already seen, outside the
            // lock.
            Participants.ApplySearchResult(result.PCInfos);
        }

        private void CompleteWaiters(Exception error = null, CollectionSecurityStatus status = null)
        {
            // Both queues finish with the same outcome; on error, status is null.
            _acquirewaiters.Complete(error, e => e.Result = status);
            _updatewaiters.Complete(error, e => e.Result = status);
        }

        private byte[] ReadFileContent(Change item)
        {
            byte[] result;

            using(Stream stream = DORLERIAStreamFactory.OpenFile(item, (IRepositoryBindingSource)null))
            {
                using(MemoryStream temp = new ())
                {
                    // The whole file is buffered in memory before decryption.
                    stream.CopyTo(temp);
                    result = temp.ToArray();
                }
            }

            return result;
        }

        // states
        private class Searching : StateBase
        {
            public Searching()
            {
            }
        }

        private class Creating : StateBase
        {
            public Creating()
            {
            }
        }

        private class Ready : StateBase
        {
            /// <summary>
            /// This status is what parked callers receive and what PublicationTime reads.
            /// </summary>
            public Ready(CollectionSecurityResult result)
            {
                this.Status = result;
            }

            public CollectionSecurityResult Status { get; }
        }

        private class Updating : StateBase
        {
            /// <summary>
            /// Holds the Ready it left so publishing can pass the earlier search result on.
            /// </summary>
            public Updating(Ready previous)
            {
                this.Previous = previous;
            }

            // struct
            public Ready Previous { get; }
        }

        private class NotFound : StateBase
        {
            public NotFound()
            {
            }
        }

        private class Failed : StateBase
        {
            public Failed(Exception error)
            {
                this.Error = error;
            }
            public Exception Error { get; }
        }

        // events
        private class AcquireEvent : WaitableEventTask<CollectionSecurityStatus>
        {
            public AcquireEvent(bool allowcreate)
            {
                AllowCreate = allowcreate;
            }

            public bool AllowCreate { get; }

            public override string ToString() => GetType().Name;
        }

        private class UpdateEvent : WaitableEventTask<CollectionSecurityStatus>
        {
            public override string ToString() => GetType().Name;
        }

        private class SearchStartEvent : EventBase
        {
        }

        private class SearchResultEvent : EventBase
        {
            public SearchResultEvent(CollectionSecurityResult result)
            {
                this.Result = result;
            }
            public CollectionSecurityResult Result { get; }
        }

        private class SearchCompleteEvent : EventBase
        {
            public SearchCompleteEvent(SearchStartEvent trigger, Exception error)
            {
                this.Error = error;
                this.Trigger = trigger;
            }
            public Exception Error { get; }
            public SearchStartEvent Trigger { get; }
        }

        private class AllocateKeyEvent : EventBase
        {
        }

        private class PublishStartEvent : EventBase
        { 
        }

        private class PublishCompleteEvent : EventBase
        {
            public PublishCompleteEvent(PublicationResult result)
            {
                this.Result = result;
            }

            public PublicationResult Result { get; }
        }

        private class ErrorEvent : EventBase
        {
            public ErrorEvent(Exception error)
            {
                this.Error = error;
            }
            public Exception Error { get; }
        }

        /// <summary>
        /// Extends the status with the loaded change set and its participant entries, which
        /// CpkRegister passes to Participants.
        /// </summary>
        private class CollectionSecurityResult : CollectionSecurityStatus
        {
            public ChangeSet ChangeSet;
            public List<ParticipantCryptogramInfo> PCInfos;
        }
    }
}

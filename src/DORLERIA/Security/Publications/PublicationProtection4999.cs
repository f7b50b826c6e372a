/*
 * Keeps one random protection key for a publication and moves it between repositories as a
 * CMS-enveloped cryptogram, all driven by a non-reentrant event queue. Each public call only
 * queues an event. The handlers then move the object through the base Initial state and the nested
 * states Creating, Created, Pushing, Searching, Available and Failed, and deferred callers wait in
 * queues until entering a state completes them. A new key is made on the first push or participant
 * add and is sealed for the actor plus the added participants. An existing key is instead found by
 * pulling cryptograms from repositories one at a time until one decrypts. Protect and unprotect
 * work only once Available, so a Push or Pull must complete first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using DORLERIA.Diagnostics;
using DORLERIA.Publications;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using Common;
using Common.Collections;
using Common.Stateful;
using Security.Context;
using Security.Protection;
using Serialization.BER;

namespace DORLERIA.Security.Publications
{
    /// <summary>
    /// Class that supports unified generation and protection of repository content.
    /// </summary>
    /// <remarks>
    /// Security context participants are added after construction via <see cref="AddParticipants"/> method. After
    /// the first use of the key by any method call or property access the object becomes closed to the change ofparticipants.
    /// <para>
    /// Protection key is generated during object construction or possibly during first use of the object. The cryptogram
    /// is generated during first use of the object (optionally pushed to repositories). When protection object created
    /// for the context and DORLERIA repository list, the object would try to look for cryptogram in the repository list.
    /// </para>
    /// <para>
    /// Class implementation is based on event-driven finite state machine <see cref="StatefulObject"/> that
    /// operates in non-reentrant mode.
    /// </para>
    /// </remarks>
    class PublicationProtection4999:StatefulObject, IPublicationProtection
    {

        public  ISecurityContext           Actor { get; set; } 

        // Participants
        readonly OrderedSet<ISecurityContext>   _participants;
        /// <summary>
        /// Push events that arrive while the key is still being generated; they are queued again
        /// when Created is entered, so they run through the Created branch.
        /// </summary>
        readonly WaitableEventQueue<WaitableEvent>  _creationwaiters;
        /// <summary>
        /// Callers waiting for the outcome of pushing or searching; entering Available completes
        /// them without error, and entering Failed (or a push round with no success) completes them
        /// with an error.
        /// </summary>
        readonly WaitableEventQueue<WaitableEvent>  _availablewaiters;
        /// <summary>
        /// Repositories whose push has started but whose PushCompletedEvent has not yet been
        /// processed; Pushing ends when this set drains to zero.
        /// </summary>
        readonly OrderedSet<IRepositoryLocator> _pushpending;
        /// <summary>
        /// Pull requests not yet tried; SearchContinue takes them one at a time, in arrival order.
        /// </summary>
        readonly WaitableEventQueue<PullEvent>      _pullpending;
        /// <summary>
        /// Repositories that accepted the cryptogram; a repository is added only when its push
        /// finished with no error.
        /// </summary>
        readonly OrderedSet<IRepositoryLocator> _available;

        List<Exception> _errors;

        readonly int    _id;
        /// <summary>
        /// Lazy values are built on first access and then fixed, so the recipient list, cryptogram
        /// and its key reflect the participants present at that moment. Lazy with default mode also
        /// caches a factory exception, so touching Content before key material exists fails for
        /// good.
        /// </summary>
        readonly Lazy<CmsRecipientCollection>   _cmsrecipients;
        readonly Lazy<byte[]>   _content;
        readonly Lazy<byte[]>   _contentkey;
        /// <summary>
        /// Set together with _keymat, either from the KeyGeneratedEvent or from the successful
        /// PullCompletedEvent.
        /// </summary>
        object                  _keyorigin;
        byte[]                  _keymat;



        #region Auxiliary

        /// <summary>
        /// The CMS cryptogram that holds _keymat; this is the byte array shipped to repositories.
        /// </summary>
        byte[] Content
        {  get
          {  return _content.Value;
          }
        }
        
        /// <summary>
        /// Hash of the cryptogram, used as its storage key; successful push waiters receive this
        /// value as their result.
        /// </summary>
        public byte[]       CryptogramContentKey
        {   get
            {   return _contentkey.Value;
            }
        }

        public bool IsAvailable
        {
            get { return State is Available; }
        }

        public String KeyIdentifier
        {   
            get { return GetKeyIdentifier(); }
        }

        public IEnumerable<String>  Locations
        {
            // Returns a snapshot array, so later pushes do not change what a caller already holds.
            get {   return _available.Select(r => r.Location).ToArray();    }
        }

        ISecurityContext[] Participants { get; set; }    

        CmsRecipientCollection  Recipients
        {
            get
            {
                // Actor first, then each participant in insertion order; every one of them can
                // open the cryptogram with its private key.
                return _cmsrecipients.Value;
            }
        }

        #endregion


        public PublicationProtection4999(ISecurityContext actor)
        {
            this.Actor          = actor     ?? throw new ArgumentNullException(nameof(actor));

            // Ids of this object and transaction
            this._id            = ObjectNumberFactory.GetNextID();

            // State support
            _creationwaiters    = new WaitableEventQueue<WaitableEvent>();
            _availablewaiters   = new WaitableEventQueue<WaitableEvent>();
            _pushpending        = new OrderedSet<IRepositoryLocator>();
            _pullpending        = new WaitableEventQueue<PullEvent>();
            _participants       = new OrderedSet<ISecurityContext>();
            _available          = new OrderedSet<IRepositoryLocator>();

            // These factories only run on first access, which must come after _keymat is set (see
            // ValidateContent).
            _content            = new Lazy<byte[]>(ValidateContent);
            _contentkey         = new Lazy<byte[]>(ValidateContentKey);
            _cmsrecipients      = new Lazy<CmsRecipientCollection>(ValidateRecipients);

            // Each handler runs from the event queue one at a time, so the collections above are
            // only changed from these handlers and from OnEnterState.
            AddHandler<PushEvent>(ProcessPush);
            AddHandler<PullEvent>(ProcessPull);
            AddHandler<ProtectEvent>(ProcessProtect);
            AddHandler<ParticipantsAddEvent>(ProcessParticipantsAdd);
            AddHandler<KeyGeneratedEvent>(ProcessKeyGenerated);
            AddHandler<PushCompletedEvent>(ProcessPushCompleted);
            AddHandler<PullCompletedEvent>(ProcessPullCompleted);
            AddHandler<SearchExhaustedEvent>(ProcessSearchExhausted);
            
            this.Actor          = actor;
        }

        protected bool      Verbose
        {
            get {   return ClassTrace.IsTraceEnabled(typeof(DORLERIAPublicationProtectionVerboseTraceFlag));     }
        }

        protected override bool ShowEvents
        {
            get
            {
                return base.ShowEvents || ClassTrace.IsTraceEnabled(typeof(DORLERIAPublicationProtectionEventsTraceFlag));
            }
        }


        public override string ToString()
        {
            return "PublicationProtection(" + _id + ")";
        }

        byte[]  ValidateContent()
        {
            // Key material exists only after KeyGeneratedEvent or a successful pull; before that
            // Content cannot be built.
            if (_keymat == null)    throw new InvalidOperationException("E4999-14: key-material unavailable.");

            byte[]  cryptogram;
            // The raw key bytes become the enveloped content; Encrypt wraps them under a fresh
            // content-encryption key for each recipient in Recipients.
            EnvelopedCms    cms     = new EnvelopedCms(new ContentInfo(_keymat));
            cms.Encrypt(Recipients);
            cryptogram  = cms.Encode();

            Trace(Verbose, "M5000-08: CMS cryptogram generated " + cryptogram.Length + " bytes:",
                BERNode.Parse(cryptogram).ToPrettyString());

            return  cryptogram;
        }

        byte[]  ValidateContentKey()
        {
            return  Content.ToSHA256();
        }

        CmsRecipientCollection  ValidateRecipients()
        {
            CmsRecipientCollection  recipients  = new CmsRecipientCollection();
            recipients.Add(new CmsRecipient(Actor.GetX509Certificate2(false)));

            foreach (ISecurityContext pcontext in _participants)
            {
                recipients.Add(new CmsRecipient(pcontext.GetX509Certificate2(false)));
            }
            return  recipients;
        }

        public Task   AddParticipants(params ISecurityContext[] participants)
        {
            // Participants are accepted only while Initial or Creating; once the KeyGeneratedEvent
            // has moved the state to Created, the returned task fails with E5000-07.
            return QueueEvent(new ParticipantsAddEvent(participants)).Task;
        }

        public Task<byte[]> ProtectContent(byte[] plaintext)
        {
            // The task fails unless the state is Available, so a Push or Pull has to finish first.
            return QueueEvent(new ProtectEvent(false, plaintext)).Task;
        }

        public Task<byte[]> UnProtectContent(byte[] ciphertext)
        {
            return QueueEvent(new ProtectEvent(true, ciphertext)).Task;
        }

        public Task<byte[]> Push(IRepositoryLocator repository) 
        {
            return QueueEvent(new PushEvent(repository)).Task;
        }

        /// <summary>
        /// The content key must be the storage key of a cryptogram that was sealed for this actor,
        /// otherwise the decrypt step fails and the next pending pull is tried.
        /// </summary>
        public Task  Pull(IRepositoryLocator repository, byte[] contentkey)
        {
            return QueueEvent(new PullEvent(repository, contentkey)).Task;
        }


        #region State workers

        /// <summary>
        /// Work related to entering
        /// </summary>
        /// <param name="snew"></param>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            // Each entry action runs right after SetState, inside the handler that caused it, so
            // it sees the collections as that handler left them.
            if (State is Creating)
            {
                GenerateKey();
            }
            else if (State is Created)
            {
                // Pushes deferred during Creating go back on the event queue and are handled as if
                // they had just arrived, now in the Created branch.
                _creationwaiters.Requeue(e => QueueEvent(e));
            }
            else if (State  is Pushing)
            {
                OnEnterPushing(); 
            }
            else if (State is Searching)
            {
                // Starts the first pull; ProcessPull enqueues its event before switching here so
                // the queue is not empty.
                SearchContinue();
            }
            else if (State is Available)
            {
                // SetWaiterResult gives each waiting PushEvent the cryptogram key; pull waiters
                // complete with no value.
                _availablewaiters.Complete(null, SetWaiterResult);
            }
            else if (State is Failed failed)
            {
                // Every waiter, push or pull, fails with the combined search error.
                _availablewaiters.Complete(failed.Error, null);
            }
        }


        void    SetWaiterResult(WaitableEvent e)
        {
            if (e is PushEvent pce)
            {
                pce.Result  = CryptogramContentKey;
            }
        }     

        /// <summary>
        /// Push the content cryptogram to the pending repositories
        /// </summary>
        void    OnEnterPushing()
        {
            // The returned task is not awaited; each PushToRepository reports back only through
            // its PushCompletedEvent.
            Task.WhenAll(_pushpending.Select(PushToRepository));
        }

        #endregion


        #region Event processing

        void    ProcessPush(PushEvent e)
        {
            bool    defer   = false;
            Exception   error   = null;

            try
            {
                // A first push creates a new key: Creating triggers GenerateKey, and this push
                // waits in _creationwaiters until Created is entered.
                if (State is Initial)
                {
                    SetState(new Creating());
                }

                if (State is Creating)
                {
                    defer   = _creationwaiters.Enqueue(e);
                }
                else if (State is Created)
                {
                    // The repository goes into the pending set before SetState, because entering
                    // Pushing starts a push for every pending repository.
                    _pushpending.Add(e.Parameters);
                    // Previous is Created here, so if every push fails the object returns to
                    // Created and a later push can try again.
                    SetState(new Pushing(State));
                    defer   = _availablewaiters.Enqueue(e);
                }
                else if (State is Pushing)
                {
                    // A push to a repository that already holds the cryptogram answers at once;
                    // one that is already pending only adds another waiter and does not push
                    // twice.
                    if (!_available.Contains(e.Parameters))
                    {
                        if (!_pushpending.Contains(e.Parameters))
                        {
                            _pushpending.Add(e.Parameters);
                            PushToRepository(e.Parameters);
                        }
                        defer   = _availablewaiters.Enqueue(e);
                    }
                    else
                    {
                        // The result is set straight away and the event completes at the end of
                        // this method, since defer stays false.
                        e.Result    = CryptogramContentKey;
                    }
                }
                else if (State is Available)
                {
                    if (!_available.Contains(e.Parameters))
                    {
                        _pushpending.Add(e.Parameters);
                        // Previous is Available, so a failed extra push returns to Available and
                        // keeps the key usable.
                        SetState(new Pushing(State));
                        defer   = _availablewaiters.Enqueue(e);
                    }
                    else
                    {
                        e.Result    = CryptogramContentKey;
                    }
                }
                else
                {
                    // Searching and Failed reject pushes; the error reaches the caller's task
                    // through e.Complete.
                    throw new InvalidOperationException("E4999-13: cannot push in state [" + State + "].");
                }
            }
            catch (Exception x)
            {
                error   = x;
            }

            if (!defer) e.Complete(error);
        }


        void    ProcessPull(PullEvent e)
        {
            bool    defer   = false;
            Exception   error   = null;

            try
            {   
                if (State is Initial)
                {
                    // Enqueue before SetState: entering Searching calls SearchContinue, which
                    // dequeues from _pullpending and would report the search exhausted if it were
                    // empty.
                    defer = _pullpending.Enqueue(e);
                    SetState(new Searching());
                }
                else if (State is  Searching)
                {
                     // Pulls that arrive during a search wait their turn and are tried only if the
                     // earlier ones fail.
                     defer = _pullpending.Enqueue(e);
                }
                else if (State is  Available)
                {
                    // Nothing  to do. We already foudn the cryptogram
                }
                else
                {
                    throw new InvalidOperationException("E4999-16: cannot pull in state [" + State + "].");
                }

            }
            catch (Exception x)
            {
                error   = x;
            }

            if (!defer) e.Complete(error);
        }



        void    ProcessProtect(ProtectEvent e)
        {
            bool    defer   = false;
            Exception   error   = null;

            try
            {
                if (State is Available)
                {
                    // ProtectWork returns false in every case, so the event always completes here
                    // with its result or error.
                    defer   = ProtectWork(e);
                }
                else
                {
                    throw new InvalidOperationException("E5000-01: protect operation not possible in state [" + State + "].");
                }

            }
            catch (Exception x)
            {
                error   = x;
            }

            if (!defer) e.Complete(error);
        }


        void    ProcessParticipantsAdd(ParticipantsAddEvent e)
        {
            Exception   error   = null;
            try
            {
                // Adding participants to a fresh object starts key generation at once; the
                // KeyGeneratedEvent queued by GenerateKey is handled after this event, so this
                // batch still lands in Creating.
                if (State is Initial)   SetState(new Creating());

                if (State is Creating)
                {
                    _participants.AddRange(e.Parameters);
                }
                else
                {
                    throw new InvalidOperationException("E5000-07: cannot assign participants in state [" + State + "].");
                }
            }
            catch (Exception x)
            {
                error   = x;
            }

            e.Complete(error);                   
        }


        void    ProcessKeyGenerated(KeyGeneratedEvent e)
        {
            if (State is Creating)
            {
                // A KeyGeneratedEvent outside Creating is reported and its key is ignored.
                _keyorigin  = e;
                _keymat     = e.KeyMaterial;

                SetState(new Created());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }


        void    ProcessPushCompleted(PushCompletedEvent e)
        {
            // The repository leaves the pending set whatever the outcome, so every started push
            // brings the count one step nearer zero.
            _pushpending.Remove(e.Repository);
            if (e.Error == null)    _available.Add(e.Repository);

            if (State is Pushing p)
            {
                // Nothing is decided while other pushes are in flight; for example pushing to A
                // and B, A failing first leaves one pending and the state stays Pushing.
                if (_pushpending.Count == 0)
                {
                    // Any one successful repository is enough: if A failed and B succeeded, all
                    // waiters, A's included, complete without error and get the cryptogram key.
                    if (_available.Any())
                    {
                        SetState(new Available());
                    }
                    else
                    {
                        // Waiters are failed before going back, since the earlier state does not
                        // complete them on entry.
                        _availablewaiters.Complete(new ApplicationException(
                            "E4999-21: cryptogram information not found."), null);
                        
                        SetState(p.Previous);
                    }
                }
            }
        }

        
        /// <summary>
        ///     Repository pull operation has been completed.
        /// </summary>
        /// <param name="e"></param>
        void    ProcessPullCompleted(PullCompletedEvent e)
        {
            if (State is Searching)
            {
                // The first pull that both fetches and decrypts a cryptogram supplies the key; the
                // remaining queued pulls are completed below without being tried.
                if (e.Error == null)
                {
                    _keyorigin  = e;
                    _keymat     = e.KeyMaterial;

                    Trace(Verbose, "M4999-20: protection-key " + this.KeyIdentifier + " available.");
                    // Pulls still queued complete at once; the pull that was tried sits in
                    // _availablewaiters and completes when Available is entered.
                    _pullpending.Complete(null, null);
                    SetState(new Available());
                }
                else    SearchContinue();
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        void    ProcessSearchExhausted(SearchExhaustedEvent e)
        {
            if (State is Searching)
            {
                // The list is created on first use; CombineToOne turns its entries into the single
                // error given to Failed.
                _errors = _errors ?? new List<Exception>();
                _errors.Add(new ApplicationException("E5139-10: DORLERIA cryptogram search failed."));

                SetState(new Failed(_errors.CombineToOne()));
            }
            ReportUnhandledEvent(e);
        }

        #endregion


        void    GenerateKey()
        {
            // Sixteen random bytes of key material from the platform's random number generator.
            byte[]  keymat  = new byte[16];
            RandomNumberGenerator.Create().GetBytes(keymat);
            // The key is delivered as an event rather than stored here, so the move to Created
            // happens on a later turn of the event queue, after OnEnterState for Creating has
            // returned.
            QueueEvent(new KeyGeneratedEvent(keymat));
        }

        bool    ProtectWork(ProtectEvent e)
        {
            bool    defer   = false;

            byte[]  data            = e.Parameters;

            // A new engine is made for each call and keyed with _keymat, which is set in Available
            // whether the key was generated or pulled.
            Aes3424Protection   engine  = new Aes3424Protection();
            engine.SetKey(_keymat);

            if (e.UnProtect)
            {
                e.Result    = engine.UnProtect(e.Parameters);
            }
            else
            {
                e.Result    = engine.Protect(e.Parameters);
                
            }

            return  defer;
        }

        string  GetKeyIdentifier()
        {
            // Derived from the key material by ToSHA256, then ToSHA1, then ToBase32, in that
            // order, so any holder of the same key gets the same identifier.
            return (_keymat ?? throw new InvalidOperationException("E5001-06: key-material unavailable.")).ToSHA256().ToSHA1().ToBase32();
        }


        class Creating:StateBase
        {
            public Creating()
            {
            }
        }

        class Created : StateBase
        {
            public Created()
            {
            }
        }

        class Pushing   : StateBase
        {
            /// <summary>
            /// The state to return to if a push round ends with no repository holding the
            /// cryptogram.
            /// </summary>
            public StateBase    Previous    { get; }

            public  Pushing(StateBase previous)
            {
                Previous    = previous;
            }
        }
        class Searching : StateBase
        {
            public Searching()
            {
            }
        }
        class Available : StateBase
        {
            public Available()
            {
            }
        }

        class Failed    : StateBase
        {
            public Exception   Error   { get; }
            public Failed(Exception error)
            {
                Error   = error;
            }
        }


        class PushEvent : WaitableEventTaskBase<IRepositoryLocator, byte[]>
        {
            public       PushEvent(IRepositoryLocator parameters):base(parameters)
            {
            }
        }

        /// <summary>
        /// Its ContentKey and Repository are what PullFromRepository uses; the event carries no
        /// result value.
        /// </summary>
        class PullEvent : WaitableEventTaskBase<int>
        {
            public byte[]   ContentKey  { get; }
            public IRepositoryLocator   Repository  { get; }

            public PullEvent(IRepositoryLocator repository, byte[] contentkey)
            {
                this.Repository  = repository;
                this.ContentKey = contentkey;
            }
        }

        class ProtectEvent:WaitableEventTaskBase<byte[], byte[]>
        {
            public bool     UnProtect   { get; }
            public ProtectEvent(bool unprotect, byte[] parameters):base(parameters)
            {
                UnProtect   = unprotect;
            }

            public override string ToString()
            {
                return  GetType().Name + "(" + UnProtect + ")";
            }
        }

        class ParticipantsAddEvent : WaitableEventTaskBase<ISecurityContext[], int>
        {
            public       ParticipantsAddEvent(ISecurityContext[] parameters):base(parameters)
            {
            }
        }

        /// <summary>
        /// Plain events have no caller waiting on them; they only carry outcomes back into the
        /// queue.
        /// </summary>
        class KeyGeneratedEvent     : EventBase
        {
            public byte[]   KeyMaterial;
            public KeyGeneratedEvent(byte[] keymat)
            {
                this.KeyMaterial   = keymat;
            }
        }

        class PushCompletedEvent    : EventBase
        {
            public  Exception   Error   { get; }
            public  IRepositoryLocator  Repository  { get; }
            public PushCompletedEvent(IRepositoryLocator repository, Exception error)
            {
                Error       = error;
                Repository  = repository;
            }
        }
        class SearchExhaustedEvent : EventBase
        {
            public SearchExhaustedEvent()
            {
            }
        }

        class PullCompletedEvent : EventBase
        {
            public byte[]   Cryptogram { get; }
            public byte[]   KeyMaterial    { get; }
            public Exception    Error   { get; }
            public PullEvent    Trigger { get; }
            /// <summary>
            /// Trigger is the pull that produced this outcome; on error Cryptogram and KeyMaterial
            /// may be null.
            /// </summary>
            public PullCompletedEvent(PullEvent e, Exception error, byte[] content, byte[] keymaterial)
            {
                Trigger     = e;
                Cryptogram  = content;
                KeyMaterial = keymaterial;
                Error       = error;
            }
        }



        async Task PushToRepository(IRepositoryLocator repository)
        {
            Exception   error   = null;

            try
            {
                // Get services
                IPublicationService    publisher;
                // Both services come from the same repository locator and act on behalf of Actor.
                repository.GetRepositoryService(out publisher, Actor);

                IStreamRepositoryAsync          streams;
                repository.GetRepositoryService(out streams, Actor);

                // Write publication
                byte[]  contentkey  = Content.ToSHA256();   // Compute key
                // The publication is anchored under the actor's own protection-log anchor, so it
                // is found through the user who pushed it.
                byte[]  loganchor   = PublicationOperations.GetUserAnchorKey(Actor.UserName, "protection-log", null);

                PublicationWriteParameters  wparam  = new PublicationWriteParameters();
                // Descriptive attributes
                wparam.ContentType  = "quasadex:security:P4999-15";
                // Referential attributes
                wparam.Anchors       = new[] { loganchor }.ToList();
                // The publication refers to the cryptogram by the same hash that is returned to
                // push callers as CryptogramContentKey.
                wparam.ContentKey    = contentkey;
                wparam.AttachmentIndex = ".";           // Inline anyway !

                await publisher.Write(wparam, Actor);


                // Ship content
                using (MemoryStream s = new MemoryStream(Content))
                {
                    contentkey  = await streams.Put(s, null);
                }
            }
            catch (Exception x)
            {
                error   = x;
            }

            // Any exception above is caught, so a completion event is always queued and the
            // pending count in ProcessPushCompleted always drains.
            QueueEvent(new PushCompletedEvent(repository, error));
        }


        async void  PullFromRepository(PullEvent e)
        {
            Exception   error       = null;
            byte[]      cryptogram  = null;
            byte[]      keymaterial = null;
            
            try
            {
                IStreamRepositoryAsync  streams;
                // Runs as async void: every failure must be caught below, because nothing awaits
                // this method.
                e.Repository.GetRepositoryService(out streams, Actor);

                using (MemoryStream ms = new MemoryStream())
                using (Stream so = await streams.Get(e.ContentKey, null))
                {
                    await so.CopyToAsync(ms);
                    cryptogram  = ms.ToArray();
                }

                EnvelopedCms    cms     = new EnvelopedCms();
                cms.Decode(cryptogram);
                // Decryption needs a certificate of this actor with its private key among the CMS
                // recipients; any other cryptogram throws and counts as a failed pull.
                cms.Decrypt(Actor.GetX509CertificateCollection());

                // The decrypted content is the raw key material that the pushing side enveloped in
                // ValidateContent.
                keymaterial = cms.ContentInfo.Content;
            }
            catch (Exception x)
            {
                Warning(true, "W4999-19: DORLERIA failed to pull protection-key:", x);
                error   = x;
            }
            // Always queued, with or without an error, so ProcessPullCompleted either accepts the
            // key or goes on searching.
            QueueEvent(new PullCompletedEvent(e, error, cryptogram, keymaterial));
        }


        void    SearchContinue()
        {
            if (_pullpending.Count > 0)
            {
                // Only one pull runs at a time; the next is started only after this one's
                // PullCompletedEvent reports a failure.
                PullEvent   e   = _pullpending.Dequeue();
                // The pull being tried moves to the availability waiters, so it completes when the
                // search ends in Available or Failed.
                _availablewaiters.Enqueue(e);
                PullFromRepository(e);
            }
            else
            {
                // Queued rather than handled here, so the switch to Failed happens on the next
                // turn of the event queue.
                QueueEvent(new SearchExhaustedEvent());
            }
        }
   }
}

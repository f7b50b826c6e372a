/*
 * Runs one message channel as an event-driven state machine. It keeps an anchor key (the SHA-256
 * of the channel URI), an ordered set of repositories, and the publication time of the last
 * attachment seen. The first read waiter moves the object from Initial to Setup, which registers
 * an anchor listener. From there it goes to Fetching, which pages through search results and hands
 * each batch to the parent spooler, and then to Idle, where it stays until another read or an
 * anchor notification. Dispose requests lead through Disposing to Final, and background work
 * reports back to the state machine only by queuing events.
 */
using DORLERIA.Diagnostics;
using DORLERIA.Notifications;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using Common;
using Common.Collections;
using Common.Stateful;
using Security.Context;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Messages
{
    /// <summary>
    /// Maintains information about a publication channel via scheduling and management of publication attachments.
    /// </summary>
    internal class MessageChannelEntry : StatefulObject
    {
        /// <summary>
        /// Both lazies chain on first access: AnchorKey hashes URI, and URI is built from
        /// Parameters, so nothing is computed until a caller needs the key.
        /// </summary>
        public byte[] AnchorKey => this._anchorkey.Value;

        private DORLERIA.Repositories.IRepositoryAccessContext RAC { get; }
        public ISecurityContext Security => this.Parameters.Security;
        public string QueueIdentifier => this.Parameters.QueueIdentifier;

        /// <summary>
        /// Gates EnqueueRead: true only once more than five seconds have passed since
        /// LastFetchCompleted; e.g. completed at 12:00:00 gives false at 12:00:04 and true at
        /// 12:00:06.
        /// </summary>
        private bool ShouldFetch => this.LastFetchCompleted.AddSeconds(5) < DateTime.UtcNow;
        public DateTime LastFetchCompleted { get; private set; }
        /// <summary>
        /// Start point of every search; SearchWork sets it to the last record's publication time,
        /// and WithBinding only ever raises it.
        /// </summary>
        public DateTime LastAttachment
        {
            get;
            private set;
        }

        private DORLERIA.Publications.INotificationService Notifications { get; set; }
        /// <summary>
        /// Read waiters collected while setting up or fetching; after a search they are requeued to
        /// the parent, and on Failed or Disposing they are completed with an error.
        /// </summary>
        private readonly WaitableEventQueue<WaitableEvent>  _waiters;
        /// <summary>
        /// Dispose requests, all completed together when the Final state is entered.
        /// </summary>
        private readonly WaitableEventQueue<WaitableEvent>  _disposewaiters;
        
        private readonly Lazy<string>                       _channeluri;
        /// <summary>
        /// Order matters: SetupWork takes the notification service from the first entry, while
        /// searches use all of them.
        /// </summary>
        private readonly OrderedSet<IRepositoryLocator>     _repositories;
        private readonly Lazy<byte[]>                       _anchorkey;

        public ChannelParameters          Parameters { get; }
        private IMessageSpoolerToEntry    Parent     { get; }
        private string                    URI        => this._channeluri.Value;

        public MessageChannelEntry(IMessageSpoolerToEntry parent, ChannelParameters p)
        {
            this.Parent             = parent;
            this.Parameters         = (p ?? throw new ArgumentNullException(nameof(p)));

            // Security reads Parameters, so Parameters must be assigned above before this line
            // runs.
            this.RAC                = new DORLERIA.Repositories.SimpleRepositoryAccessContext(this.Security);
            this._anchorkey         = new Lazy<byte[]>(this.ValidateAnchorKey);
            this._channeluri        = new Lazy<string>(this.ValidateChannelURI);
            this._waiters           = new WaitableEventQueue<WaitableEvent>();
            this._disposewaiters    = new WaitableEventQueue<WaitableEvent>();
            this._repositories      = new OrderedSet<IRepositoryLocator>();
            // An empty list is not rejected here; SetupWork's First() would then throw, and the
            // entry ends in Failed.
            this._repositories.AddRange(p.Repositories);

            // Every state change flows through these handlers, so background work only queues
            // events instead of touching the state directly.
            this.AddHandler<EnqueueWaiterEvent>(this.ProcessEnqueueWaiter);
            this.AddHandler<SearchCompleteEvent>(this.ProcessSearchComplete);
            this.AddHandler<SetupCompleteEvent>(this.ProcessSetupComplete);
            this.AddHandler<ErrorEvent>(this.ProcessError);

            this.AddHandler<DisposeEvent>(this.ProcessDispose);
            this.AddHandler<DisposeCompleteEvent>(this.ProcessDisposeComplete);
            this.AddHandler<AnchorNotificationEvent>(this.ProcessAnchorNotification);
        }
        
        private bool Verbose     => ClassTrace.IsTraceEnabled(typeof(MessageSpoolerVerboseTraceFlag));
        private bool ShowSearch  => ClassTrace.IsTraceEnabled(typeof(MessageChannelSearchTraceFlag));
        
        /// <summary>
        /// Reading AnchorKey here forces both lazy values, so an error building the URI surfaces
        /// when the object is printed.
        /// </summary>
        public override string ToString() => "Channel(" + this.AnchorKey.To7String() + ")";
        
        private byte[]                              ValidateAnchorKey() => this.URI.ToSHA256();
        private string                              ValidateChannelURI() => PublicationOperations.GetChannelURI(this.Parameters);
        public  MessageChannelEntry                 WithRepository(IRepositoryLocator repository)
        {
            this._repositories.Add(repository);
            return this;
        }
        public  MessageChannelEntry                 WithBinding(MessageChannelBinding binding) 
        { 
            // Keeps the later of the two times; e.g. current 10:00 and binding 09:00 leaves 10:00.
            this.LastAttachment = ( ( this.LastAttachment < binding.LastAttachment ) ? binding.LastAttachment : this.LastAttachment ); 
            return this; 
        }

        /// <summary>
        /// Only queues a DisposeEvent; base.Dispose runs later, when the Final state is entered.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            this.QueueEvent(new DisposeEvent());
        }
        /// <summary>
        /// The task finishes when the Final state completes the dispose waiters, or at once if the
        /// entry is already Final.
        /// </summary>
        public  Task DisposeAsync() => this.QueueEvent(new DisposeEvent()).Task;

        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);
            if (snew is Setup) 
            { 
                // Setup and Fetching start async void work that reports back by queuing
                // SetupCompleteEvent, SearchCompleteEvent or ErrorEvent.
                this.SetupWork(); 
            }
            else if (snew is Fetching) 
            { 
                this.SearchWork(); 
            }
            else if (snew is Failed f) 
            { 
                // Failed has no retry path here; later reads are rejected by ProcessEnqueueWaiter,
                // and only dispose leads out of it.
                this._waiters.Complete(f.Error, null);
            }
            else if (snew is Disposing) 
            { 
                this._waiters.Complete(new ObjectDisposedException(nameof(MessageChannelEntry)), null);
                this.CleanupWork();
            }
            else if (snew is Final) 
            { 
                this._disposewaiters.Complete(null, null);
                // Called here because the Dispose override above does not call the base.
                base.Dispose(true);
            }
        }

        /*******************************************************************************************************
         * event handling processes
         *******************************************************************************************************/
        private void ProcessEnqueueWaiter(EnqueueWaiterEvent e)
        {
            // If the enqueue reports false or throws, the waiter is completed right away with the
            // exception, or with null.
            bool ready = false;
            Exception err = null;
            try
            {
                // Falls through to the Setup branch below, so the first waiter is enqueued and
                // waits for setup to finish.
                if (this.State is Initial)    
                { 
                    this.SetState(new Setup()); 
                }

                if (this.State is Idle)       
                { 
                    ready = this._waiters.Enqueue(e.EventToQueue); 
                    // Entering Fetching starts SearchWork; waiters added while Setup or Fetching
                    // is under way are served when that work completes.
                    this.SetState(new Fetching());
                }
                else if (this.State is Setup) 
                { 
                    ready = this._waiters.Enqueue(e.EventToQueue); 
                }
                else if (this.State is Fetching)     
                { 
                    ready = this._waiters.Enqueue(e.EventToQueue); 
                }
                else 
                { 
                    // Failed, Disposing and Final reject reads, and the waiter gets this
                    // exception.
                    throw new InvalidOperationException("E4619-04: cannot read in state [" + this.State + "]."); 
                }
            }
            catch(Exception temp)
            {
                err = temp;
            }
            if (!ready) { e.EventToQueue.Complete(err); }
        }
        private void ProcessSearchComplete(SearchCompleteEvent e)
        {
            if (this.State is Fetching) 
            { 
                // Hands every collected waiter to the parent's queue, then waits in Idle for the
                // next read or notification.
                this._waiters.Requeue(this.Parent.QueueEvent); 
                this.SetState(new Idle());
            }
            else
            {
                // For example, a search finishing after disposal began arrives here instead of
                // changing state.
                this.ReportUnhandledEvent(e);
            }
        }
        private void ProcessSetupComplete(SetupCompleteEvent e)
        {
            if (this.State is Setup) 
            { 
                // Waiters that arrived during setup trigger an immediate fetch; otherwise the
                // entry idles.
                if (0 < this._waiters.Count) 
                {
                    this.SetState(new Fetching());
                }
                else
                {
                    this.SetState(new Idle()); 
                }
            }
            else
            {
                this.ReportUnhandledEvent(e);
            }
        }
        private void ProcessDispose(DisposeEvent e)
        {
            // Repeated dispose calls share one outcome: already Final completes at once, Disposing
            // just adds the caller, and any other state also starts disposing.
            if (this.State is Final)
            {
                e.Complete(null);
            }
            else if (this.State is Disposing)  
            { 
                this._disposewaiters.Enqueue(e);
            }
            else
            {
                this._disposewaiters.Enqueue(e);
                this.SetState(new Disposing());
            }
        }
        private void ProcessDisposeComplete(DisposeCompleteEvent e)
        {
            if (this.State is Disposing)  
            { 
                this.SetState(new Final()); 
            }
            else
            {
                this.ReportUnhandledEvent(e);
            }
        }
        private void ProcessAnchorNotification(AnchorNotificationEvent e)
        {
            // Notifications outside Idle are dropped, so a notification during Fetching does not
            // start a second search.
            if (this.State is Idle)   { this.SetState(new Fetching()); }
        }
        private void ProcessError(ErrorEvent e)
        {
            // Errors outside Setup and Fetching do not change the state.
            if (this.State is Fetching || this.State is Setup) { this.SetState(new Failed(e.Error)); }
        }
        
        /*******************************************************************************************************
         * service public methods
         *******************************************************************************************************/
        /// <summary>
        /// Called by the Spooler to enqueue a read waiter, and returns true to request a fetch.
        /// </summary>
        public bool EnqueueRead(WaitableEvent e)
        {
            bool request;
            // The waiter is queued only when a fetch is due; on false it is not taken, and the
            // caller keeps it.
            if ((request = this.ShouldFetch)) { this.QueueEvent(new EnqueueWaiterEvent(e)); }
            return request;
        }
        public MessageChannelBinding GetBinding()
        {
            MessageChannelBinding binding                   = new MessageChannelBinding();
            binding.AnchorKey                               = this.AnchorKey;
            binding.OwnerName                               = this.Security.UserName;
            binding.AnchorKind                              = this.Parameters.AnchorKind;
            binding.QueueIdentifier                         = this.QueueIdentifier;
            // Stores only the locations, in the set's insertion order.
            binding.Repositories                            = this._repositories.Select((r)=>r.Location).ToList();
            binding.LastAttachment                          = this.LastAttachment;
            return binding;
        }

        /*******************************************************************************************************
         * service threads
         *******************************************************************************************************/
        // Notification
        private void OnAnchorNotify(object sender, NotificationEventArgs e) { this.QueueEvent(new AnchorNotificationEvent()); }

        // Startup
        private async void SetupWork() 
        {
            this.Trace(this.Verbose, "M4620-16: channel " + this.URI.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " setup ...");
            IRepositoryLocator repository;
            try
            {
                repository = this._repositories.First();
                // Reuses an existing service, otherwise asks the first repository for one.
                this.Notifications = (this.Notifications ?? ( await repository.GetProperty<INotificationService>(this.Security) ) );
                await this.Notifications.RegisterListener(this.AnchorKey, this.OnAnchorNotify);
                // Queued only after the listener is registered, so Idle is never reached without
                // notifications in place.
                this.QueueEvent(new SetupCompleteEvent());
            }
            catch(Exception ex)
            {
                this.QueueEvent(new ErrorEvent(ex));
            }
            return;
        }
        // Fetching
        private async void SearchWork() 
        {
            // Snapshot used after the loop to tell whether this fetch advanced the position.
            DateTime lastattachment             = this.LastAttachment;
            int totaltransferred                = 0;
            PublicationRecord[] records         = null;
            PublicationSearchResult presult     = null;
            try
            {
                // Pages forward: each search starts after the LastAttachment set by the previous
                // batch, e.g. a batch ending at 10:05 makes the next search start after 10:05; an
                // empty result ends the loop.
                while (true)
                {
                    this.Trace(this.ShowSearch, "M4620-05: search " + this.AnchorKey.To20String() + " after " + this.LastAttachment.ToString("O") + "  ...");
                    presult                             = await new SearchTask(this.RAC).WithAnchor(this.AnchorKey)
                                                                                        .WithDirection(true)
                                                                                        .WithTimeParameters(this.LastAttachment)
                                                                                        .WithRepositories(this._repositories)
                                                                                        .WithContentType("x-application/message-4530-05")
                                                                                        .Start();
                    records                             = presult.Publications;
                    if (records.Length != 0) 
                    {
                        this.Trace(this.ShowSearch, "M4620-05: transfer " + records.Length + " publication(s) to spooler ...");
                        // Awaited before LastAttachment moves, so if the parent throws, the
                        // position stays put and the error goes to ErrorEvent.
                        await this.Parent.ApplySearchResult(this, presult);
                        // A null last record leaves the position unchanged.
                        this.LastAttachment   = records.LastOrDefault()?.PublicationTime ?? this.LastAttachment;
                        totaltransferred   += records.Length;
                    }
                    else
                    {
                        break;
                    }
                }
                this.Trace(this.ShowSearch, "M4620-05: search fetched " + totaltransferred + " record(s).");
                if (lastattachment < this.LastAttachment)
                {
                    // The parent is told only when the position actually moved forward.
                    this.Parent.SetModified(this);
                }
                // Carries the final, empty search result.
                this.QueueEvent(new SearchCompleteEvent(presult));
            }
            catch(Exception ex)
            {
                this.QueueEvent(new ErrorEvent(ex));
            }
        }

        // Dispose 
        private void CleanupWork()
        {
            try
            {
                // Uses the same AnchorKey and delegate that SetupWork registered; if setup never
                // obtained a service, this is skipped.
                if (this.Notifications != null) { this.Notifications.UnRegisterListener(this.AnchorKey, this.OnAnchorNotify); }
            }
            catch(Exception ex)
            {
                // Unregister failures only warn, so DisposeCompleteEvent is still queued and
                // disposal reaches Final.
                this.Warning(true, "W4620-17: cleanup error: " + ex.Message, ex);
            }
            this.QueueEvent(new DisposeCompleteEvent());
        }

        /*******************************************************************************************************
         * service internal class 
         *******************************************************************************************************/
        private sealed class Setup             : StateBase { public Setup() { } }
        private sealed class Idle               : StateBase { public Idle() { } }
        private sealed class Fetching           : StateBase { public Fetching() { } }
        /// <summary>
        /// Holds the error that is passed to every pending waiter on entry.
        /// </summary>
        private sealed class Failed             : StateBase { public Exception Error { get; } public Failed(Exception error) { this.Error = error; } }
        private sealed class Disposing          : StateBase { public Disposing() { } }
        
        /// <summary>
        /// Wraps the caller's waiter so it can be enqueued on the state machine's thread.
        /// </summary>
        private sealed class EnqueueWaiterEvent : EventBase { public WaitableEvent EventToQueue { get; } public EnqueueWaiterEvent(WaitableEvent e) { this.EventToQueue = e; } }
        private sealed class SearchCompleteEvent : EventBase { public PublicationSearchResult Result { get; } public SearchCompleteEvent(PublicationSearchResult result) { this.Result = result; } }
        private sealed class AnchorNotificationEvent: EventBase { public AnchorNotificationEvent() { } }
        private sealed class SetupCompleteEvent : EventBase { public SetupCompleteEvent() { } }
        /// <summary>
        /// Waitable so DisposeAsync can return its task, completed through the dispose waiter
        /// queue.
        /// </summary>
        private sealed class DisposeEvent       : WaitableEventTaskBase<int> { public DisposeEvent() { } }
        private sealed class DisposeCompleteEvent : EventBase { public DisposeCompleteEvent() { } }
        /// <summary>
        /// Turns an exception from setup or search into Failed; in other states it is ignored.
        /// </summary>
        private sealed class ErrorEvent         : EventBase { public Exception Error { get; } public ErrorEvent(Exception error) { this.Error = error; } }
    }
}

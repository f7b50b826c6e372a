/*
 * Base for a mounted collection. It is an event-driven state machine that parses the collection
 * URI, holds mount parameters and moves through the Mounting, RawMounted, Synchronizing, Ready,
 * Failed, Disposing and Final states. Public calls such as AcquireAsync, UnMount and DisposeAsync
 * only queue events, and the registered handlers change the state. Parameters must be supplied
 * through WithParameters before PresentationPath or Security is first read, because both are
 * computed once, lazily, from the Parameters current at that moment. Disposal runs from a
 * DisposeEvent to Disposing, then a DisposeCompletedEvent, then Final, where the queued dispose
 * waiters are released.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Common.Stateful;
using Security.Context;
using DORLERIA.Collections.Data;
using DORLERIA.Diagnostics;
using DORLERIA.FileSystems;
using DORLERIA.Namespaces;
using DORLERIA.Security;
using DORLERIA.Extensions;
using System.Runtime.CompilerServices;
using DORLERIA.Interfaces;

namespace DORLERIA.Collections.Abstract {
    internal abstract class CollectionEntry : StatefulObject, ICollectionManagerEntry, ICollectionHost {
        /// <summary>
        /// Presentation path segments, parsed on the first read of PresentationPath; later
        /// parameter changes do not alter it.
        /// </summary>
        private readonly Lazy<string[]> _filename;
        /// <summary>
        /// Security context taken from Parameters on the first read of Security and kept from then
        /// on.
        /// </summary>
        private readonly Lazy<ISecurityContext> _security;
        /// <summary>
        /// Holds DisposeEvents that arrive before Final; Complete releases them together when Final
        /// is entered.
        /// </summary>
        private readonly WaitableEventQueue<DisposeEvent> _disposewaiters;
        /// <summary>
        /// Parsed in the constructor and always absolute.
        /// </summary>
        private readonly Uri _collectionuri;

        public abstract bool IsLocal { get; }
        public virtual ISecurityContext Author => null;
        public CollectionCachingStatus CachingStatus { get; internal set; }

        /// <summary>
        /// Subclasses return false to make WithParameters throw instead of replacing the
        /// parameters.
        /// </summary>
        protected virtual bool CanModifyParameters => true;
        public ICollectionPresenter Collections { get; }
        public string CollectionURI => _collectionuri.ToString();
        public string FileName => this.PresentationPath.ToPath();
        public virtual IFileSystemProjector FS => null;
        public int ID { get; }

        public bool IsDefaultApplication => this.Parameters.IsDefaultApplication;
        public bool IsDefaultDocument => this.Parameters.IsDefaultDocument;
        public bool IsDeletePending => false;
        public bool IsHidden => this.Parameters.IsHidden;
        /// <summary>
        /// True only when the presentation path renders as "@"; reading it forces the lazy path.
        /// </summary>
        public bool IsInventory => "@" == this.FileName;
        public bool IsReady => this.State is Ready;
        /// <summary>
        /// True while the entry mounts; a mounted or Ready entry no longer counts.
        /// </summary>
        public bool IsMounting => this.State is Mounting;
        /// <summary>
        /// True once the entry unmounts (Disposing or Final); it cannot be acquired again.
        /// </summary>
        public bool IsUnMounting => this.State is Disposing || this.State is StatefulObject.Final;
        public bool IsPersistent => this.Parameters.IsPersistent;
        /// <summary>
        /// The base FS is null, so this is false unless a subclass supplies a replicating
        /// projector.
        /// </summary>
        public bool IsReplicationSupported => this.FS is IFileSystemReplication;
        public virtual bool IsWritable => !Parameters.IsReadOnly;
        public virtual IPublicationManifest Manifest => null;
        public virtual IRepositoryLocator MasterRepository => null;
        public CollectionMountParameters Parameters { get; private set; }

        public string[] PresentationPath => _filename.Value;
        public IFileSystemReplication Replication => this.FS as IFileSystemReplication;
        public ISecurityContext Security => _security.Value;
        public CollectionMountStatus Status => GetMountStatus();
        public Uri URI => _collectionuri;
        public virtual bool UseAggregation => !Parameters.DisableAggregation;
        /// <summary>
        /// Falls back to "anonymous" when there is no security context or it has no user name.
        /// </summary>
        public string UserName => this.Security?.UserName ?? "anonymous";


        public CollectionEntry(ICollectionPresenter parent, string uri) {
            ID = ObjectIDFactory.Allocate();
            Collections = parent ?? throw new ArgumentNullException("parent");
            if (!Uri.TryCreate(uri, UriKind.Absolute, out _collectionuri)) throw new ArgumentException($"E4337-05: collection-uri was not accepted.");
            Parameters = new CollectionMountParameters();
            _filename = new Lazy<string[]>(ValidateFileName);
            _security = new Lazy<ISecurityContext>(ValidateSecurityContext);
            _disposewaiters = new WaitableEventQueue<DisposeEvent>();

            // Error and dispose handlers are registered here; each subclass registers its own
            // AcquireEvent handler.
            AddHandler<ErrorEvent>(ProcessError);
            AddHandler<DisposeEvent>(ProcessDispose);
            AddHandler<DisposeCompletedEvent>(ProcessDisposeComplete);
        }

        public override string ToString() => GetType().Name + "(" + ID.ToString() + ")";

        #region Debug & Trace

        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(DORLERIACollectionEntryEventsTraceFlag));

        protected virtual bool Verbose => ShowValidation;

        /// <summary>
        /// State changes are traced under the same per-type switch as validation messages.
        /// </summary>
        protected override bool ShowState => this.ShowValidation;

        protected bool ShowWarnings => this.Verbose || ClassTrace.IsTraceEnabled(typeof(DORLERIAWorkspaceWarningsTraceFlag));

        /// <summary>
        /// Enabled per concrete type, so tracing one entry kind does not enable the others.
        /// </summary>
        protected virtual bool ShowValidation => ClassTrace.IsTraceEnabled(GetType());

        /// <summary>
        /// Throws ApplicationException with a default message when the condition is false.
        /// </summary>
        protected void Check(bool condition, string message = null) {
            if (!condition) throw new ApplicationException(message ?? "M4377-07: collection-entry check.");
        }

        #endregion

        /// <summary>
        /// A non-empty MountPath wins over the hash-based default. The string is Unicode-normalized
        /// before parsing, so differently composed forms of one name give the same segments.
        /// </summary>
        private string[] ValidateFileName() {
            string r;
            if (!string.IsNullOrEmpty(this.Parameters.MountPath)) r = this.Parameters.MountPath;
            else r = GetDefaultPresentationPath();
            r = r.Normalize();
            var result = PathBuilder.Parse(r).ToArray();
            Trace(ShowValidation, $"M4339-16: using presentation-path {result.ToRootedPath().Quote()}.");
            return result;
        }

        private ISecurityContext ValidateSecurityContext() {
            var s = this.Parameters.Security;
            if (s != null) Trace(ShowValidation, $"M4375-17: using security {s.UserName.Quote()}.");
            else Trace(ShowValidation, $"M4375-17: security disabled.");
            return s;
        }

        /// <summary>
        /// Works on a shallow copy, so the caller's object keeps its null Security; the
        /// Repositories list is still shared with the caller.
        /// </summary>
        private CollectionMountParameters PreValidateParameters(CollectionMountParameters p) {
            p = p.Clone();
            if (p.Security == null) p.Security = Collections.GetDefaultSecurityContext(this);
            return p;
        }

        /// <summary>
        /// A null argument leaves the parameters unchanged. Returns this so calls can be chained
        /// after the constructor.
        /// </summary>
        public CollectionEntry WithParameters(CollectionMountParameters parameters) {
            if (parameters != null) { if (this.CanModifyParameters) this.Parameters = PreValidateParameters(parameters); else throw new InvalidOperationException("E4320-07: file-system was already mounted."); }
            return this;
        }

        #region API

        /// <summary>
        /// Only queues the request; the subclass's AcquireEvent handler decides the resulting
        /// projector.
        /// </summary>
        public Task<IFileSystemProjector> AcquireAsync(bool synchronize) => QueueEvent(new AcquireEvent(synchronize)).Task;

        public Task UnMount() => QueueEvent(new DisposeEvent()).Task;

        #endregion

        /// <summary>
        /// Without a MountPath, the path is derived from the SHA-256 of the URI text, so the same
        /// URI always gets the same default path.
        /// </summary>
        protected virtual string GetDefaultPresentationPath() {
            var sha256 = this.CollectionURI.ToSHA256();
            var path = sha256.To20String();
            return path;
        }

        /// <summary>
        /// Builds a new snapshot on each call; the key is rehashed every time, and reading FileName
        /// forces the lazy presentation path.
        /// </summary>
        protected virtual CollectionMountStatus GetMountStatus() {
            var result = new CollectionMountStatus();
            result.CollectionURI = this.CollectionURI;
            result.CollectionKey = this.CollectionURI.ToSHA256();
            result.FileName = this.PresentationPath.ToRootedPath();
            result.IsApplication = this.IsDefaultApplication;
            result.HasManifest = this.Manifest != null;
            result.IsPersistent = this.IsPersistent;
            result.State = this.State.ToString();
            result.IsHidden = this.IsHidden;
            result.UserName = this.UserName;
            result.IsLocal = this.IsLocal;
            result.IsWritable = this.IsWritable;
            result.ID = this.ID;
            return result;
        }

        /// <summary>
        /// Queues a dispose only when no event is being processed and the entry is not already
        /// Disposing or Final; otherwise it returns a completed task, after a warning in the first
        /// case.
        /// </summary>
        public Task DisposeAsync() {
            Task result = null;
            if (!IsProcessing) {
                if (!(State is Disposing) && !(State is StatefulObject.Final)) result = QueueEvent(new DisposeEvent()).Task;
            } else Warning(true, $"M4525-09: dispose in processing ignored.");
            result = result ?? Task.FromResult(0);
            return result;
        }

        /// <summary>
        /// Same guards as DisposeAsync, but it waits on the queued dispose event instead of
        /// returning a task.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (!IsProcessing) {
                if (!(State is Disposing) && !(State is StatefulObject.Final)) QueueEvent(new DisposeEvent()).Wait();
            } else Warning(true, $"M4525-09: dispose in processing ignored.");
        }



        /// <summary>
        /// Disposing starts the completion step; Final releases every dispose waiter and only then
        /// runs the base disposal.
        /// </summary>
        protected override void OnEnterState(StateBase snew) {
            base.OnEnterState(snew);
            if (snew is Disposing) OnEnterDisposing();
            else if (snew is StatefulObject.Final) {
                _disposewaiters.Complete();
                base.Dispose(true);
            }
        }

        /// <summary>
        /// Moves on at once by queuing DisposeCompletedEvent. An override that does not call this
        /// must queue that event itself, or the entry stays in Disposing.
        /// </summary>
        protected virtual void OnEnterDisposing() {
            QueueEvent(new DisposeCompletedEvent());
        }

        /// <summary>
        /// In Final nothing is queued. In Disposing the event joins the waiters. In any other state
        /// it is queued and Disposing is entered, remembering the state it left.
        /// </summary>
        private void ProcessDispose(DisposeEvent e) {
            bool queued = false;
            if (this.State is Final) { }
            else if (this.State is Disposing) queued = _disposewaiters.Enqueue(e);
            else {
                queued = _disposewaiters.Enqueue(e);
                SetState(new CollectionEntry.Disposing(this.State));
            }
            // An event the queue does not take, which includes every one that arrives in Final, is
            // completed at once so its caller does not wait.
            if (!queued) e.Complete();
        }

        /// <summary>
        /// Only Disposing may move to Final; in any other state the event is reported as unhandled.
        /// </summary>
        private void ProcessDisposeComplete(DisposeCompletedEvent e) {
            if (this.State is Disposing) SetState(new StatefulObject.Final());
            else ReportUnhandledEvent(e);
        }

        /// <summary>
        /// The first error moves any state except Failed and Final into Failed and keeps the
        /// exception; later errors are reported as unhandled.
        /// </summary>
        private void ProcessError(ErrorEvent e) {
            if (!(State is Failed || State is Final)) { SetState(new Failed(e.Error)); }
            else ReportUnhandledEvent(e);
        }

        #region States

        /// <summary>
        /// Common base for states that hold a projector; a null projector is rejected.
        /// </summary>
        protected abstract class Mounted : StateBase {
            public IFileSystemProjector FS { get; }

            public Mounted(IFileSystemProjector fs) {
                FS = fs ?? throw new ArgumentNullException("fs");
            }
        }

        protected class Mounting : StateBase {
            public Mounting() {

            }
        }
        protected class RawMounted : Mounted {
            public RawMounted(IFileSystemProjector fs):base(fs) {
            }
        }

        /// <summary>
        /// Takes the RawMounted state it follows, so the order RawMounted, Synchronizing, Ready is
        /// enforced by the types and the same FS is carried along.
        /// </summary>
        protected class Synchronizing : Mounted {

            public Synchronizing(RawMounted previous):base(previous.FS) {
            }
        }

        protected class Ready : Mounted {
            public Ready(Synchronizing previous):base(previous.FS) {
            }
        }

        protected class Failed : StateBase {
            public Exception Error { get; }

            public Failed(Exception error) { Error = error; }
        }

        /// <summary>
        /// Keeps the state that disposal interrupted.
        /// </summary>
        protected class Disposing : StateBase {
            public StateBase Previous { get; }

            public Disposing(StateBase previous) { Previous = previous; }
        }
        #endregion

        #region Events

        /// <summary>
        /// Its result is the projector that AcquireAsync returns.
        /// </summary>
        protected class AcquireEvent : WaitableEventTask<IFileSystemProjector> {
            public bool Synchronize { get; }

            public AcquireEvent(bool synchronize) { Synchronize = synchronize; }

            public override string ToString() => GetType().Name + "(" + Synchronize.ToString() + ")";
        }

        protected class MountCompletedEvent : EventBase {
            public IFileSystemProjector Projector { get; }

            public MountCompletedEvent(IFileSystemProjector projector) { Projector = projector; }
        }

        protected class ErrorEvent : EventBase {
            public Exception Error { get; }
            public ErrorEvent(Exception error) { Error = error; }
        }

        /// <summary>
        /// The item held in the dispose-waiter queue; its int result only signals completion.
        /// </summary>
        protected class DisposeEvent : WaitableEventTaskBase<int> {

        }

        protected class DisposeCompletedEvent : EventBase {

        }

        #endregion

    }

}

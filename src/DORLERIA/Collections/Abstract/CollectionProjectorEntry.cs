/*
 * Drives a collection entry through mounting and synchronizing its file-system projector, as a
 * state machine fed by queued events. Initial or Failed goes to Mounting, a background mount
 * yields RawMounted, a synchronize request moves it to Synchronizing, and completion reaches
 * Ready. Callers get the projector through an AcquireEvent, and requests that cannot be answered
 * yet wait in one of two queues; ProjectorAssessment releases these on state entry, passing along
 * the error when there is one. The manifest and its author context are resolved lazily and can be
 * reset. Disposing unmounts a replicating projector in the background before signalling
 * completion.
 */
#nullable enable

using System;
using System.IO;
using System.Threading.Tasks;
using DORLERIA.Collections.Data;
using DORLERIA.FileSystems;
using DORLERIA.Manifest;
using DORLERIA.Replication.Data;
using DORLERIA.Security;
using DORLERIA.Validation;
using Common;
using Common.Stateful;

namespace DORLERIA.Collections.Abstract
{
	internal abstract class CollectionProjectorEntry : CollectionEntry
	{
		private readonly Lazy<IFileSystemProjector?> _fs;
		/// <summary>
		/// Waiters for plain acquires, released once the state is Mounted.
		/// </summary>
		private readonly WaitableEventQueue<AcquireEvent> _acquisitionwaiters;
		/// <summary>
		/// Waiters for synchronizing acquires, released only once the state is Ready.
		/// </summary>
		private readonly WaitableEventQueue<AcquireEvent> _readywaiters;
		private Lazy<IPublicationManifest?>? _manifest;
        private Lazy<global::Security.Context.ISecurityContext?>? _author;

		protected abstract IFileSystemProjector? ValidateProjector();

		/// <summary>
		/// Parameters stay editable only until the lazy projector has created its value.
		/// </summary>
		override protected bool CanModifyParameters =>
			!_fs.IsValueCreated;

		protected IFileSystemProjector? CurrentProjector =>
			(State as Mounted)?.FS;

		/// <summary>
		/// Returns the mounted projector at once; otherwise it queues a non-synchronizing
		/// AcquireEvent and reads its Result. It asserts through Check that no event is being
		/// processed.
		/// </summary>
		public override IFileSystemProjector FS =>
			AcquireProjector();

		/// <summary>
		/// Reads through the shared manifest cache and blocks on its task, so the caller waits for
		/// any pending load; an entry not (yet) shown at its path (mounting, failed) has none.
		/// </summary>
		public override IPublicationManifest? Manifest =>
			IsReady ? Collections.ManifestCache.GetEntry(PresentationPath).Result?.Manifest : null;

		protected CollectionProjectorEntry (ICollectionPresenter parent, string uri)
			: base(parent,uri)
		{
			_fs = new (ValidateProjector);
			_acquisitionwaiters = new ();
			_readywaiters = new ();
			InvalidateManifest();
			AddHandler<AcquireEvent>(ProcessAcquire);
			AddHandler<MountCompletedEvent>(ProcessMountCompleted);
			AddHandler<SynchronizationStartEvent>(ProcessSynchronizationStart);
			AddHandler<SynchronizationCompletedEvent>(ProcessSynchronizationCompleted);
		}
		
		void InvalidateManifest() {
			_manifest = new (ValidateManifest);
			_author = new (ValidateAuthor);
		}

		/// <summary>
		/// Any failure opening or parsing manifest.xml is logged as a warning and yields null, and
		/// the stream is disposed either way. Reading goes through FS, so it can itself trigger an
		/// acquire.
		/// </summary>
		IPublicationManifest? ValidateManifest() {
            Stream? manifeststream = null;
            IPublicationManifest? m; 
            try {
				manifeststream = FS.OpenFile("manifest.xml",FileMode.Open,FileAccess.Read);
				m = XmlManifestFactory.Read(manifeststream);
			}
			catch ( Exception x ) {
                Warning (ShowWarnings, 
                    "M4424-10: collection "+FileName.Quote()+" manifest file unavailable [" + x.GetType().Name + "]:", x);
                m = null;
			}
			finally {
				manifeststream?.Dispose();
            }
			return m;
		}

		global::Security.Context.ISecurityContext? ValidateAuthor() {
			// Yields a context only when the manifest gives its author as a string and a
			// certificate manager service is available.
			if(Manifest?.Author is string a && this.Collections.TryGetService<ICertificateManager>() is ICertificateManager m)
				return m.LookupContext(a,true);
			return null;
		}

		override protected CollectionMountStatus GetMountStatus() {
			var s = base.GetMountStatus();
			if(Replication is IFileSystemReplication r) {
				var o = r.GetReplicationStatus();
				s.IsReplicated = true;
			}
			return s;
		}

		override protected void OnEnterState (StatefulObject.StateBase snew) {
			base.OnEnterState(snew);
			switch (snew) {
				case Mounting _:
					Trace(Verbose,"M4377-02: mounting "+FileName.Quote()+" => "+CollectionURI.Quote()+" ...",ObjectDebugFormatter.ToDebugString(new {
						CollectionURI,
						UserName = Parameters.Security?.UserName,
						Parameters.ConnectionString,
						Parameters.ContainerFile,
						Parameters.MountPath
						}));
					// Mounting runs on a pool task, and its outcome comes back as a
					// MountCompletedEvent or an ErrorEvent rather than as a direct state change.
					_ = Task.Factory.StartNew(ProjectorMount);
					break;
				case RawMounted _:
					ProjectorAssessment();
					break;
				case Synchronizing t:
					// A faulted synchronization becomes an ErrorEvent, and a successful one
					// becomes a SynchronizationCompletedEvent.
					ProjectorSynchronize(t).
						ContinueWith(t => {
						if(t.Exception==null)
							this.QueueEvent(new SynchronizationCompletedEvent());
						else
							this.QueueEvent(new ErrorEvent(t.Exception));
						});
					break;
				case Ready _:
					ProjectorAssessment();
					break;
				case Failed f:
					ProjectorAssessment(f.Error);
					break;
				case Disposing d:
					ProjectorAssessment(new ObjectDisposedException("E4377-04: collection entry disposed."));
					// Only an entry that was previously Mounted unmounts its projector first; any
					// other state signals dispose completion straight away.
					switch(d.Previous) {
						case Mounted m:
							_ = Task.Factory.StartNew(()=>ProjectorUnMount(m.FS)).
								ContinueWith(t => this.QueueEvent(new DisposeCompletedEvent()));
							break;
						default:
							this.QueueEvent(new DisposeCompletedEvent());
							break;
					}
					break;
			}
		}
		override protected void OnEnterDisposing () {
		}

		/// <summary>
		/// Without an error, plain waiters are released when Mounted and synchronizing waiters when
		/// Ready; with an error, both queues are released with it. Example: a synchronizing acquire
		/// made during Mounting is queued, the mount completes into RawMounted, and the final check
		/// here sees one waiter and starts synchronization.
		/// </summary>
		private void ProjectorAssessment (Exception? error = null) {
			bool l,r;
			if(error==null) {
				l = State is Mounted;
				r = State is Ready;
			}
			else {
				l = true;
				r = true;
			}
			if(l)
				DeferQueueCompletion(_acquisitionwaiters.Detach(),error);
			if(r)
				DeferQueueCompletion(_readywaiters.Detach(),error);
			if(State is RawMounted && 0 < _readywaiters.Count)
                this.QueueEvent(new SynchronizationStartEvent());
		}

		private void DeferQueueCompletion (WaitableEventQueue<AcquireEvent> queue, Exception? error) {
			// The projector is captured now, before the background task runs, so waiters receive
			// the one that belongs to the state being assessed.
			var projector = CurrentProjector;
			_ = Task.Factory.StartNew(()=>queue.Complete(error,(AcquireEvent e)=>AcquirePost(e,projector)));
		}
		private void AcquirePost (AcquireEvent? e, IFileSystemProjector? projector) {
			try {
				Check(e!=null);
				e!.Result = projector;
			}
			catch ( Exception x ) {
                Warning (shown: true, "R4377-27: @AcquirePost error:", x);
			}
		}

		private void ProcessAcquire (AcquireEvent e) {
			var queued = false;
			Exception? ex = null;
			try {
				switch (State) {
					// Initial or Failed starts a new mount, so an acquire made after a failure
					// retries mounting.
					case Initial _:
					case Failed _:
						SetState(new Mounting());
						break;
				}
				if(e.Synchronize) {
					switch (State) {
						case Mounting _:
							queued = _readywaiters.Enqueue(e);
							break;
						case RawMounted _:
                            queued = _readywaiters.Enqueue(e);
							// Only the first waiter in RawMounted starts synchronization; later
							// ones just queue.
							if(1==_readywaiters.Count)
								this.QueueEvent(new SynchronizationStartEvent());
							break;
						case Synchronizing _:
							queued = _readywaiters.Enqueue(e);
							break;
						case Ready c:
							e.Result = c.FS;
							break;
						default:
							throw new InvalidOperationException("E4377-07: acquire not allowed in state [" + State + "].");
					}
				}
				else {
					switch (State) {
						case Mounting _:
							queued = _acquisitionwaiters.Enqueue(e);
							break;
						case Mounted c:
							e.Result = c.FS;
							break;
						default:
							throw new InvalidOperationException("E4377-01: acquire not allowed in state [" + State + "].");
					}
				}
			}
            catch ( Exception x ) {
				ex = x;
            }
			// An event that was not queued completes here, with the caught exception, or with null
			// on success.
			if (!queued)
				e.Complete(ex);
		}

		private void ProcessMountCompleted (MountCompletedEvent e) {
			switch (State) {
				case Mounting _:
					SetState(new RawMounted(e.Projector));
					break;
				default:
					ReportUnhandledEvent(e);
					break;
			}
		}

		void ProcessSynchronizationStart(SynchronizationStartEvent e) {
			switch(State) {
				case RawMounted r:
					SetState(new Synchronizing(r));
					break;
				default:
					ReportUnhandledEvent(e);
					break;
			}
		}

		void ProcessSynchronizationCompleted(SynchronizationCompletedEvent e) {
			switch(State) {
				case Synchronizing s:
					SetState(new Ready(s));
					break;
				default:
					ReportUnhandledEvent(e);
					break;
			}
		}

        private class SynchronizationStartEvent : StatefulObject.EventBase
        {
        }
		private class SynchronizationCompletedEvent : StatefulObject.EventBase
		{
		}

		private IFileSystemProjector AcquireProjector(bool synchronize = false) {
			Check(!IsProcessing);
			return CurrentProjector ?? QueueEvent(new AcquireEvent(synchronize)).Result!;
		}

		private void ProjectorMount() {
			try {
				var fs = ValidateProjector();
				Trace(ShowValidation, "M4377-08: using projector ["+fs+"].");
				QueueEvent(new MountCompletedEvent(fs!));
			}
			catch ( Exception x ) {
				QueueEvent(new ErrorEvent(x));
			}
		}

		private async Task ProjectorSynchronize(Synchronizing sync) {
			var fs = sync.FS;
			// A projector without replication support has nothing to synchronize, so this
			// completes at once.
			if(fs is IFileSystemReplication r) {
				Trace(Verbose,"M4376-05: replication supported, synchronize ...");
				await r.SynchronizeAsync(Parameters.Repositories,Parameters.CreateIf);
			}
		}
		private void ProjectorUnMount (IFileSystemProjector fs) {
			try {
				Check(!IsProcessing);
				if (fs is IFileSystemReplication r) {
					Trace(Verbose, "M4377-10: replication unmount ...");
					r.UnMount();
				}
			}
			catch ( Exception x ) {
                Warning (shown: true, "W4377-11: collection unmount error ignored:", x);
            }
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Common;
using Common.Data;
using Common.Stateful;

using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Diagnostics;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Replication;
using DORLERIA.Streams;
using DORLERIA.Repositories;
using DORLERIA.Replication.Data;
using DORLERIA.Validation;
using DORLERIA.Extensions;

using Security.Context;

namespace DORLERIA.FileSystems
{
	// =================================================================
	// DORLERIA4260FileSystem
	// =================================================================
	/// <summary>
	/// 4260 file-system class projection over i/o namespace collections.
	/// </summary>
	public class DORLERIA4260FileSystem : StatefulObject,
			IFileSystemProjector, IFileSystemReplication, IDynamicContentSource
	{
		private readonly WaitableEventQueue<MountEvent> _mountwaiters;

		// map of repositories to their respective replicator...
		private readonly Dictionary<IRepositoryLocator,IReplicator> _replications;

		private readonly WaitableEventQueue<DisposeEvent> _disposewaiters;

		// report handling...
		private readonly WaitableEventQueue<ReportStreamEvent> _reportqueue;
		private readonly AutoResetEvent _reportsignal;
		private readonly System.Threading.Thread _reportthread;


		// support for retransmit monitoring...
		private bool _changesetinserted = false;

		private bool _wasdisposed = false;


		// -------------------------------------------------------------
		// properties...
		// -------------------------------------------------------------
		public string ConnectionString { get; set; }

		public string CollectionName { get; set; }

		public string CollectionURI => IO4260.URI;

		public IRepositoryLocator DefaultRepository { get; private set; }

		protected int ID { get; }

		public INamespaceIO IO
			{
			get
				{
				INamespace io = (State as Mounted)?.IO;

				if(io == null)
					throw new System.InvalidOperationException($"E4260-05: namespace not available in state [{State}].");

				return io;
				}
			}

		protected DORLERIA4260Namespace IO4260 => (DORLERIA4260Namespace)IO;

		protected IRepositoryManager Manager => RepositoryManager.Instance;

		public DORLERIA4260Options Options { get; set; }

		protected double ReplicationAggregationInterval => 1.0;

		private IReplicator[] Replicators
			{
			get
				{
				lock(_replications)
					{
					return _replications.Values.ToArray();
					}
				}
			}

		protected IRepositoryLocator Repository { get; }

		public RepositoryLocatorList RepositoryBindings => GetRepositoryBindings();

		protected internal ISecurityContext Security { get; }

		protected TimerScheduler Timers => TimerScheduler.Instance;

		public string URI => "dorleria:collection:" + (CollectionName ?? ID.ToString());

		public bool UseAggregation { get; }

		protected System.IServiceProvider WSBUS { get; }


		/// <summary>
		/// Construct new MFT file-system instance.
		/// </summary>
		public DORLERIA4260FileSystem(ISecurityContext security = null, System.IServiceProvider wsbus = null, bool useaggregation = false)
		{
			ID = ObjectIDFactory.Allocate();

			_mountwaiters = new WaitableEventQueue<MountEvent>();

			_replications = new Dictionary<IRepositoryLocator, IReplicator>();

			_reportqueue = new WaitableEventQueue<ReportStreamEvent>();
			_disposewaiters = new WaitableEventQueue<DisposeEvent>();

			_reportsignal = new AutoResetEvent(false);

			_reportthread = new Thread(ReportWorker)
				{
				IsBackground = true
				};

			Repository = Manager.GetRepositoryLocator(".");
			Security = security;
			WSBUS = wsbus;
			UseAggregation = useaggregation;

			AddHandler<MountEvent>(ProcessMount);
			AddHandler<MountCompleteEvent>(ProcessMountComplete);

			AddHandler<RepositoryBindEvent>(ProcessRepositoryBind);
			AddHandler<ReplicationPushEvent>(ProcessReplicationPush);
			AddHandler<PushCompletedEvent>(ProcessPushCompleted);
			AddHandler<ReplicationPullEvent>(ProcessRepositoryPull);
			AddHandler<DisposeCompletedEvent>(ProcessDisposeCompleted);

			AddHandler<ChangeSetInsertedEvent>(ProcessChangeSetInserted);
			AddHandler<ManifestChangedEvent>(ProcessManifestChanged);

			AddHandler<ReportStreamEvent>(ProcessReportStream);
			AddHandler<RetransmitEvent>(ProcessRetransmit);
			AddHandler<DisposeEvent>(ProcessDispose);

			AddHandler<ErrorEvent>(ProcessError);
			}


		public override string ToString()
			{
			return GetType().Name + "(" + ID.ToString() + ")";
			}


		protected bool ShowVerbose => ClassTrace.IsTraceEnabled(typeof(DORLERIANamespaceVerboseTraceFlag));
		protected bool ShowStreamIO => ClassTrace.IsTraceEnabled(typeof(DORLERIANamespaceIOTraceFlag));
		protected bool ShowWarnings => ClassTrace.IsTraceEnabled(typeof(DORLERIANamespaceWarningsTraceFlag));

		protected override bool ShowEvents =>
				base.ShowEvents || ClassTrace.IsTraceEnabled(typeof(DORLERIANamespaceEventsTraceFlag));


		protected void TraceChangeSet(ChangeSet cset, string message)
			{
			Trace(true, message, cset.ToDebugString());
			}

		protected void Check(bool condition, string message = null)
			{
			if (!condition)
				throw new System.ApplicationException(message ?? "M4262-11: file system check error.");
			}

		// -------------------------------------------------------------
		// state processing...
		// -------------------------------------------------------------
		protected override void Dispose(bool disposing)
			{
			// Set before the DisposeEvent is queued so the report worker, once signalled from
			// Disposing, sees it and exits.
			_wasdisposed = true;

			// Dispose blocks on the event queue; calling it from the processing thread would wait
			// on itself, so that is rejected up front.
			Check(!IsProcessing);

			// Blocks until ProcessDispose completes the event: at once from any state other than
			// Mounted or Disposing, otherwise only when the state reaches Final.
			QueueEvent(new DisposeEvent()).Wait();
			}


		protected override void OnEnterState(StateBase snew)
			{
			base.OnEnterState(snew);

			// On entering active Mounting state, do asynchronous work to determine mount status
			// and, if successful, MountComplete completed event...
			if(snew is Mounting mount)
				Task.Factory.StartNew(() => MountWork(mount));

			else if(snew is Mounted)
				_mountwaiters.Complete();

			else if(snew is Failed failed)
				_mountwaiters.Complete(failed.Error);

			else if(snew is Disposing)
				{
				// Replicator shutdown can wait up to 15 s, so it runs on its own thread and
				// reports back with DisposeCompletedEvent rather than blocking the event
				// processor.
				new Thread(UnMountWork).Start();
				_reportsignal.Set();
				}

			else if(snew is Final)
				{
				// Waiters queued by ProcessDispose are released before the base object is
				// disposed.
				_disposewaiters.Complete();
				base.Dispose(true);
				}
			}


		protected override void OnExitState(StateBase sold)
			{
			base.OnExitState(sold);

			// Leaving Mounted cancels any pending aggregation timer so no push event is queued
			// after unmount has begun.
			if(sold is Mounted)
				Timers.CancelTimeout(this);
			}


		// ---------------------------------------------------------
		// event handling...
		// ---------------------------------------------------------
		private void ProcessMount(MountEvent e)
			{
			bool waiting = false;
			Exception error = null;

			try
				{
				if(State is Initial)
					{
					SetState(new Mounting(e));
					// When the event is queued here it is completed later by _mountwaiters when
					// Mounted or Failed is entered, so Mount() blocks until mounting finishes.
					waiting = _mountwaiters.Enqueue(e);
					}
				else
					{
					throw new System.InvalidOperationException($"E4260-03: cannot mount in state [{State}].");
					}
				}
			catch(Exception error2)
				{
				error = error2;
				}

			// Events not queued as waiters (wrong state or an exception) are completed now, with
			// the error if any.
			if(!waiting)
				e.Complete(error);
			}


		private void ProcessMountComplete(MountCompleteEvent e)
			{
			if(State is Mounting)
				{
				SetState(new Mounted(e));
				}
			else
				ReportUnhandledEvent(e);
			}


		/// <summary>
		/// async void: the handler returns to the processor at the first await and the event is
		/// completed later from the continuation; callers rely only on e.Complete.
		/// </summary>
		private async void ProcessRepositoryBind(RepositoryBindEvent e)
			{
			Exception error = null;

			try
				{
				// ensure existence of replicator, but do not trigger it (PULL), binding will do this...
				var replicator = GetReplicator(e.Repository, true);

				replicator.AllowCreate = e.Parameters.AllowCreate;

				if(e.Parameters.RefreshBinding)
					e.Status = await replicator.BindAsync();
				else
					e.Status = await replicator.SetupAsync();


				Trace(ShowVerbose, "M4372-05: bind " + e.Repository.Location.Quote() + " succeeded:", replicator.ToString(), e.Status.ToDebugString());
				}
			catch(Exception error2)
				{
				error = error2;
				}

			e.Complete(error);
			}


		private async void ProcessReplicationPush(ReplicationPushEvent e)
			{
			Exception error = null;

			try
				{
				if(e.Repository == null)
					{
					// With no repository, every known replicator is pushed; PushCompletedEvent is
					// queued whether the pushes fail or not, and clears the aggregation flag.
					await Task.WhenAll(GetReplicators().Select((r) => r.PushAsync()))
						.ContinueWith((r) => QueueEvent(new PushCompletedEvent()));
					}

				else
					{
					var replicator = GetReplicator(e.Repository, false);

					if(replicator != null)
						await replicator.PushAsync();
					else
						throw new ArgumentException($"E4271-20: DORLERIA collection {URI.Quote()} replicator {e.Repository.Location.Quote()} was not found.");
					}
				}
			catch(Exception error2)
				{
				error2 = error2.PruneToSignificant();

				// e.Repository is null for timer-triggered pushes, hence the null-conditional.
				Warning(true, $"W5015-07: DORLERIA collection {URI.Quote()} replicator {e.Repository?.Location.Quote()} failed:", error2);

				error = error2;
				}

			e.Complete(error);
			}


		private void ProcessPushCompleted(PushCompletedEvent e)
			{
			// Clearing the flag lets the next ChangeSetInsertedEvent arm the aggregation timer
			// again.
			if(_changesetinserted)
				_changesetinserted = false;
			}


		private async void ProcessRepositoryPull(ReplicationPullEvent e)
			{
			Exception error = null;

			try
				{
				// only valid for existing (previously bound) repositories...
				var replicator = GetReplicator(e.Repository, false) as DORLERIACollectionReplicator;

				if(replicator != null)
					await replicator.PullAsync();
				else
					throw new ArgumentException($"E4271-20: DORLERIA4260 replicator for {e.Repository} was not found.");
				}
			catch(Exception error2)
				{
				error = error2;
				}

			e.Complete(error);
			}


		private void ProcessChangeSetInserted(ChangeSetInsertedEvent e)
			{
			// if we are mounted and not already pushing, schedule aggregation timer...
			if(!_changesetinserted && State is Mounted)
				Timers.SetTimeout(this, ReplicationAggregationInterval, () => QueueEvent(new ReplicationPushEvent()));
			}


		private void ProcessManifestChanged(ManifestChangedEvent e)
			{
			if(!e.IsDeleted)
				ApplyManifest();
			}


		private void ProcessReportStream(ReportStreamEvent e)
			{
			// start worker thread if not already started...
			if(!_reportthread.IsAlive)
				_reportthread.Start();

			var firstcheck = false;

			lock(_reportqueue)
				{
				// this check prevents a signal if the queue already has work pending...
				firstcheck = _reportqueue.Count == 0;

				// always queue the new work item (but every worker pass empties the queue)...
				_reportqueue.Enqueue(e);
				}

			// only signal when transitioning from empty to non-empty queue...
			if(firstcheck)
				_reportsignal.Set();

			// else the worker is guaranteed to process the work...
			}


		private void ProcessRetransmit(RetransmitEvent e)
			{
			Exception error = null;

			try
				{
				ScheduleRetransmission();
				}
			catch(Exception error2)
				{
				error = error2;
				}

			e.Complete(error);
			}


		private void ProcessDisposeCompleted(DisposeCompletedEvent e)
			{
			if(State is Disposing)
				SetState(new Final());

			else
				ReportUnhandledEvent(e);
			}


		private void ProcessDispose(DisposeEvent e)
			{
			bool incomplete = false;

			// handle shutdown states...
			if(State is Mounted)
				{
				// Waiters queued in Mounted or Disposing are completed only on reaching Final, so
				// every concurrent Dispose call waits for unmount to end.
				incomplete = _disposewaiters.Enqueue(e);
				SetState(new Disposing());
				}
			else if(State is Disposing)
				{
				incomplete = _disposewaiters.Enqueue(e);
				}
			else
				{
				// Initial, Mounting and Failed go straight to Final without unmount work.
				SetState(new Final());
				}

			// complete event now unless queued for later completion...
			if(!incomplete)
				e.Complete(null);
			}


		private void ProcessError(ErrorEvent e)
			{
			Exception error = e.Error.PruneToSignificant();

			Warning(true, $"W4270-14: DORLERIA file-system failed in state [{State}]: {error.Message}", new { ConnectionString, CollectionName }.ToDebugString(), error);

			// Only the first error is kept; later errors are logged but do not replace
			// Failed.Error.
			if(!(State is Failed))
				SetState(new Failed(error));
			}



		// ---------------------------------------------------------
		// IFileSystemProjector...
		// ---------------------------------------------------------
		public void Mount(string collectionuri, string repositoryuri = null, string localfile = null)
			{
			MountEvent e = new MountEvent(localfile, repositoryuri, collectionuri);

			QueueEvent(e).WaitAndValidate();
			}


		public IEnumerable<string> GetFiles(string pathspec)
			{
			return IO.GetFiles(pathspec);
			}


		public void CreateDirectory(string pathspec)
			{
			IO.CreateDirectory(pathspec);
			}


		public Stream OpenFile(string pathspec, FileMode mode = FileMode.OpenOrCreate, FileAccess access = FileAccess.ReadWrite)
			{
			// map / break up recpect and produce array of path sgements...
			string[] path = TranslatePath(pathspec);

			// default options are to retrieve stats for the object in question...
			var options = new ReadOptions()
				{
				Path = path,
				IncludeSelf = true,
				MaximumDepth = 0
				};

			// determine if file exists ...
			var change = IO.Read(options).Elements?.LastOrDefault();

			// handle degenereate deleted object (stil stats/value entry)...
			if(Template.delete == change?.Kind)
				change = null;

			IStreamLocator locator;

			// handle not-found condition per requested mode...
			if(change == null)
				{
				switch(mode)
					{
					// FileMode.Open, Truncate and any unlisted mode fail when the file is absent.
					default:
					case FileMode.Open:
					case FileMode.Truncate:
						throw new System.IO.FileNotFoundException($"E4301-02: file {pathspec.Quote()} not found.");

					case FileMode.CreateNew:
					case FileMode.Create:
					case FileMode.OpenOrCreate:
					case FileMode.Append:
						break;
					}

				locator = null;
				}

			// otherwise object found, extract its stream locator per requested mode...
			else
				{
				if(!change.Kind.CanHaveContent())
					throw new FileNotFoundException($"E4275-56: object has no associated content.");

				locator = ExtractStreamLocator(change);

				switch(mode)
					{
					case FileMode.CreateNew:
						throw new System.ApplicationException("E4301-03: file exists.");

					case FileMode.Create:
					case FileMode.Truncate:
						// discard existing content...
						locator = null;
						break;
					}
				}

			// determine if read-only access, default - writeable...
			bool isreadonly = (access & FileAccess.Write) == 0;

			// map to repository binding source and compose raw stream object...
			var bindings = ConvertRepositoryBindings(change);

			// construct stream object...
			var raw = new DORLERIA4260Stream(this, path, locator, isreadonly, bindings);

			// position seek to end of file when appending...
			if(mode == FileMode.Append)
				raw.Position = raw.Length;

			// finished and done before return...
			return raw;
			}


		Stream IDynamicContentSource.OpenContent(IStreamContent content)
			{
			bool isreadonly = true;

			// resolve content object to its stream locator...
			IStreamLocator locator = ExtractStreamLocator(content);

			if(locator == null)
				throw new ArgumentException("E4343-12: content unavailable.");

			DORLERIA4260Stream raw = new DORLERIA4260Stream(this, null, locator, isreadonly, null);

			// read-only, return object...
			return raw;
			}


		public void Delete(string pathspec)
			{
			Change dchange = IO.GetStats(pathspec);

			// verify objecgt exists and delete-able...
			switch(dchange?.Kind)
				{
				default:
					throw new System.ApplicationException($"E4275-03: object cannot be deleted.");

				case null:
					throw new System.IO.FileNotFoundException($"E4275-02: object {pathspec.Quote()} was not found.");

				case Template.root:
					throw new System.ApplicationException($"E4275-03: collection root cannot be deleted, use unmount.");

				case Template.delete:
					// already deleted, nothing to do...
					return;

				case Template.file:
				case Template.directory:
					break;
				}

			// now build change and write it to collection...
			ChangeSet cset = ChangeSetFactory.CreateChangeSet().WithElement(ChangeSetFactory.Delete(pathspec));

			// write the generated change to collection...
			cset = IO.Write(cset);
			}


		public Change Stats(string pathspec)
			{
			return IO.GetStats(pathspec);
			}



		// -------------------------------------------------------------
		// file-system replication methods...
		// -------------------------------------------------------------
		public CollectionReplicationStatus GetReplicationStatus()
			{
			// take base object status and extend with replicator info...
			var status = IO4260.GetReplicationStatus();

			// add dynamic state details...
			// find replicator for repository; if not found, report not-found state...
			if(status.Publications != null)
				foreach(var ps in status.Publications)
					{
					var locator = Manager.GetRepositoryLocator(ps.RepositoryURI);
					IReplicator replicator;

					lock(_replications)
						_replications.TryGetValue(locator, out replicator);

					ps.State = replicator?.GetReplicatorState() ?? ReplicatorState.NotFound;
					ps.IsEnabled = ps.State == ReplicatorState.Ready;
					}

			return status;
			}


		public void UnMount()
			{
			Dispose();
			}


		public CollectionPublisherStatus BindToRepository(IRepositoryLocator repository, ReplicationBindParameters parameters = null)
			{
			var e = QueueEvent(new RepositoryBindEvent(repository, parameters));

			e.WaitAndValidate();

			return e.Status;
			}


		public void Push(IRepositoryLocator repository)
			{
			Check(!IsProcessing);

			// a location must be specified or defaulted from construction...
			repository = repository ?? DefaultRepository;
			Check(repository != null, "E4298-06: no repository specified.");
			// Push requires a remote target; the local "." locator is rejected.
			Check(!IsLocalRepository(repository), "E4298-05: remote repository required.");

			// perform tranfers within processor...
			ReplicationPushEvent e = QueueEvent(new ReplicationPushEvent(repository));

			// wait for synchronous completion and exceptions rethrown to caller...
			e.WaitAndValidate();
			}


		public void Pull(IRepositoryLocator repository)
			{
			Check(!IsProcessing);

			Check(repository != null);

			// perform tranfers within processor...
			ReplicationPullEvent e = QueueEvent(new ReplicationPullEvent(repository));

			// wait for synchronous completion and exceptions rethrown to caller...
			e.WaitAndValidate();
			}


		public void Synchronize(IEnumerable<string> uris)
			{
			SynchronizeAsync(uris).Wait();
			}


		public async Task<CollectionPublisherStatus> BindToRepositoryAsync(IRepositoryLocator repository, ReplicationBindParameters parameters = null)
			{
			var e = await QueueEventAsync(new RepositoryBindEvent(repository, parameters));

			return e.Status;
			}


		public async Task PushAsync(IRepositoryLocator repository)
			{
			repository = repository ?? DefaultRepository;

			await QueueEventAsync(new ReplicationPushEvent(repository));
			}


		public Task PullAsync(IRepositoryLocator repository)
			{
			var e = QueueEvent(new ReplicationPullEvent(repository));

			// adapt event-completion to respective async task completion...
			return Task.Factory.FromAsync(e, (u) => e.WaitAndValidate());
			}


		public async Task SynchronizeAsync(IEnumerable<string> uris, bool allowcreate = false)
			{
			// perform sychronization of collections repositories...
			var rs = GetReplicationStatus();

			// first construct list of target repositories from supplied uris, if any...
			var repositories = uris != null ?
					new HashSet<IRepositoryLocator>(uris.Select((r) => Manager.GetRepositoryLocator(r))) :
					new HashSet<IRepositoryLocator>();

			// then add all repositories we are publishing to...
			var publications = rs.Publications;

			if(publications != null)
				foreach(var ps in rs.Publications)
					{
					repositories.Add(Manager.GetRepositoryLocator(ps.RepositoryURI));
					}

			// remove any non-remote (local, null) repositories...
			repositories.RemoveWhere((r) => !RepositoryUriValidator.IsRemoteRepository(r.Location));


			// now start an async synchronization task for each repository...
			if(0 < repositories.Count)
				{
				Trace(ShowVerbose, $"M4376-07: synchronize {repositories.Count} repositories ...", repositories.Select((e) => e.Location).ToSeparatorList("\n"));

				// All repositories synchronize concurrently; each runs bind, pull and push in that
				// order.
				var tasks = repositories.Select((r) => SynchronizeAsync(r, allowcreate)).ToArray();

				Trace(ShowVerbose, "M4496-09: waiting for synchronization ...");

				await Task.WhenAll(tasks);

				Trace(ShowVerbose, "M4376-08: synchronize completed.");
				}
			}


		// bind the repository, then PULL and finally PUSH...
		public async Task SynchronizeAsync(IRepositoryLocator locator, bool allowcreate = false)
			{
			// bind and if bound successfully, perform transfers...
			await BindToRepositoryAsync(locator, new ReplicationBindParameters() { AllowCreate = allowcreate });

			await PullAsync(locator);

			await PushAsync(locator);
			}


		public Task Retransmit()
			{
			return QueueEvent(new RetransmitEvent()).Task;
			}


		private void MountWork(Mounting mounting)
			{
			DORLERIA4260Namespace nsio;
			var e = mounting.Trigger;
			string container = e.ContainerFile;
			string collectionuri = e.CollectionURI;

			try
				{
				Check(container != null || ConnectionString != null, "E4273-11: DORLERIA4260 container-file or connection-string required.");

				if(Security == null)
					Warning(ShowVerbose, $"W4319-02: collection {collectionuri.Quote()} mounting with NO security.");

				// create new namespace and open it ...
				nsio = new DORLERIA4260Namespace(this, collectionuri, container, Security, Options);

				nsio.ConnectionString = ConnectionString;

				if(ConnectionString != null)
					Trace(ShowVerbose, "M4297-21: using database " + ConnectionString.Quote() + " ...");

				// attach forwarded reporting event-handler if there is one..
				if(WSBUS.TryGetService<IProgressReportingSink>(out var reporting))
					{
					nsio.Progress += (sender, args) => reporting.Report(sender, args);
					}

				nsio.Setup();

				QueueEvent(new MountCompleteEvent(nsio));
				}
			catch(Exception error2)
				{
				Warning(true, "W5027-01: collection " + collectionuri.Quote() + " mount failed [" + error2.GetType().Name + "]:",
					// include configuration information for problem triage...
					new { e.ContainerFile, ConnectionString }.ToDebugString(),
					// include full mount error exception info...
					error2);

				QueueEvent(new ErrorEvent(error2));
				}
			}


		private void UnMountWork()
			{
			// decouple replicators from synchronous event processor thread...
			try
				{
				IReplicator[] replicators;

				lock(_replications)
					{
					// clone the enumeration of replicators...
					replicators = _replications.Values.ToArray();
					// Cleared under the lock so lookups after unmount begins find no replicator
					// and cannot hand out one being closed.
					_replications.Clear();
					}

				// wait for replicators to terminate...
				var tasks = replicators.Select((r) => r.Close()).ToArray();

				// Waits at most 15000 ms; on timeout replicators are still disposed and disposal
				// still completes.
				if(!Task.WaitAll(tasks, 15000))
					Warning(true, $"W4920-10: waiting for replicator tasks timed out.");

				Trace(ShowVerbose, $"M4377-09: unmount completed.");

				// dispose of repliactor objects...
				foreach(var r in replicators)
					r.Dispose();
				}
			catch(Exception error)
				{
				Warning(true, "E4375-25: replicator unmount PUSH error.", error);
				}

			// Queued even after an error so the state always advances from Disposing to Final.
			QueueEvent(new DisposeCompletedEvent());
			}


		// report worker thread ...
		private void ReportWorker()
			{
			ReportStreamEvent e;

			using(var bg = new WaitableContext(true, this))
				{
				Trace(ShowVerbose, $"M5099-13: DORLERIA report worker starting ...");

				try
					{
					// loop until signaled to exit...
					while(_reportsignal.WaitOne())
						{
						// process all pending events...
						while(true)
							{
							lock(_reportqueue)
								e = _reportqueue.Count == 0 ? null : _reportqueue.Dequeue();

							// if no more events, break out to re-enter signal wait...
							if(e == null)
								break;

							Exception error = null;

							try
								{
								// Blocking on .Result keeps this worker strictly sequential, one
								// write-back at a time; a failure from the awaited work reaches
								// the catch wrapped in an AggregateException.
								e.Result = ReportStream001(e.Parameters).Result;
								}
							catch(Exception error2)
								{
								error = error2;
								}

							// set event completion status...
							// registered callbacks/continuation tasks may already be running...
							e.Complete(error);
							}

						// if disposed, exit loop...
						if(_wasdisposed)
							break;
						}
					}
				catch(Exception error)
					{
					Warning(true, $"W5099-13: DORLERIA report worker error: {error.Message}", error);
					}
				}

			Trace(ShowVerbose, $"M5099-13: DORLERIA report worker terminated.");
			}


		internal Task<IStreamLocator> ReportStream(DORLERIA4260Stream source)
			{
			ReportStreamEvent e = QueueEvent(new ReportStreamEvent(source));

			return e.Task;
			}


		/// <summary>
		/// Writes back a modified stream: persists its locator if needed and updates the collection.
		/// </summary>
		internal async Task<IStreamLocator> ReportStream001(DORLERIA4260Stream source)
			{
			// stream must be modified and have a path...
			Check(source.WasModified, "E4279-09: DORLERIA4260 stream was not modified.");
			Check(source.PathSegments != null, "E4343-13: DORLERIA4260 stream has not path.");

			var locator = source.Locator;

			Trace(ShowStreamIO, $"M4298-12: DORLERIA stream [{source}] was modified, locator [{locator}]{(locator.IsPersistent ? " (persistent)" : "")}:", locator.ToDebugString(), Log.GetStackTrace());

			// persist the locator if needed...
			if(!locator.IsPersistent)
				{
				// A non-persistent locator is written through the writer for all current
				// repository bindings before the change references it.
				locator = await Manager.GetWriter(RepositoryBindings).WriteAsync(locator);

				Trace(ShowStreamIO, $"M4262-30: DORLERIA stream [{source}] locator [{locator}] persisted:", locator.ToDebugString());
				}

			// now update DB collection MFT ...
			Change change = ConvertToChange(source.PathSegments, locator);
			ChangeSet cset = ChangeSetFactory.CreateChangeSet().WithElement(change);

			// write the generated change to collection...
			cset = IO.Write(cset);

			Trace(ShowStreamIO, $"M4262-25: DORLERIA stream {DigestFormatter.To20String(locator.ContentKey)} write to {source.PathSegments.ToPath().Quote()}:", cset.ToDebugString(), locator.ToDebugString());

			return locator;
			}


		private Change ConvertToChange(string[] names, IStreamLocator locator)
			{
			Check(locator.ContentKey != null, "E4262-35: locator content-key required.");

			// construct the change...
			IEnumerable<string> segments = names.Cast<string>().Reverse();
			IStreamContent streamcontent = new DORLERIA4260Content(this, locator);
			Change change = ChangeSetFactory.File(segments.First());

			// attach stream-valued content if given...
			change = change.WithContent(streamcontent);

			// attach relative path segments, if any...
			foreach(string n in segments.Skip(1))
				change = change.PrependPath(n);

			return change;
			}


		internal void OnChangeSetInserted(ChangeSet cset)
			{
			QueueEvent(new ChangeSetInsertedEvent());
			}


		internal void OnManifestChanged(ChangeSet cset, bool deleted)
			{
			QueueEvent(new ManifestChangedEvent(deleted));
			}


		private IReplicator GetReplicator(IRepositoryLocator locator, bool createif)
			{
			if(locator == null)
				throw new ArgumentNullException(nameof(locator));

			// Replicator lookup is allowed only on the event processing thread; the lock still
			// guards readers on other threads.
			Check(IsProcessing);

			IReplicator replicator;

			lock(_replications)
				{
				// lookup replicator by repository ...
				if(!_replications.TryGetValue(locator, out replicator) && createif)
					{
					CollectionReplicationParameters p =
						new CollectionReplicationParameters()
							{
							Repository = locator,
							Security = Security,
							WSBUS = WSBUS,
							UseAggregation = UseAggregation
							};

					replicator = new DORLERIACollectionReplicator(IO4260, p);

					// add to register if not found...
					_replications.Add(locator, replicator);
					}
				}

			return replicator;
			}


		private IReplicator[] GetReplicators()
			{
			lock(_replications)
				{
				return _replications.Values.ToArray();
				}
			}


		private void ScheduleRetransmission()
			{
			// request retransmission via replication control procedure...
			using(var nsc = new DbCommandContext(IO4260.GetConnection(), true))
				{
				nsc.PrepareProcedure("DORLERIA_P_ReplicationControl");

				nsc.AddParameter("CollectionURI", CollectionURI);
				nsc.AddParameter("Action", "retransmit");

				nsc.Command.ExecuteNonQuery();
				}
			}


		private IPublicationManifest ReadManifest()
			{
			IPublicationManifest manifest = null;

			try
				{
				// OpenOrCreate opens an empty stream if the manifest is absent; any read failure
				// yields null rather than an exception.
				using(var mfis = OpenFile("manifest.xml", FileMode.OpenOrCreate, FileAccess.ReadWrite))
					{
					manifest = XmlManifestFactory.Read(mfis);
					}
				}
			catch(Exception ex)
				{
				Warning(true, $"W4964-01: manifest read error, ignored: {ex.Message}", ex);
				}

			return manifest;
			}


		// apply manifest to all ACTIVE replicators...
		private async void ApplyManifest()
			{
			var manifest = ReadManifest();

			// all active replicators get new manifest (if any)...
			if(manifest != null)
				{
				// apply to all replicators...
				var replicators = Replicators;

				await Task.WhenAll(replicators.Select((r) => r.SetManifest(manifest)));
				}
			else
				Warning(true, $"W4966-12: manifest unavailable.");
			}


		/// <summary>
		/// Parse path specification into path segments.
		/// </summary>
		private string[] TranslatePath(string pathspec)
			{
			return Common.PathBuilder.Parse(pathspec).ToArray();
			}


		// -------------------------------------------------------------
		// extract locator from change-object...
		// -------------------------------------------------------------
		private IStreamLocator ExtractStreamLocator(Change stats)
			{
			IStreamLocator locator = null;

			if(stats != null)
				{
				if(stats.Content is IStreamContent key)
					locator = ExtractStreamLocator(key);

				// otherwise no stream content available, return null locator...
				else
					Warning(ShowWarnings, $"W4262-08: stream locator unavailable [{stats}].");
				}

			return locator;
			}


		private IStreamLocator ExtractStreamLocator(IStreamContent content)
			{
			IStreamLocator locator = null;

			// streamable value-content should have non-empty digest...
			var source = content.Source;

			if(source != null)
				{
				// decode value content value into binary locator serializaton...
				if(source.StartsWith("~"))
					{
					byte[] binary = Common.Base32Encoding.GetBytes(source.Substring(1));

					// materialize locator object from serialization...
					locator = new DORLERIA.Streams.LocatorSerializer().Deserialize(binary);

					// verify locator is real...
					Check(locator.IsPersistent);
					Check(locator.ContentKey != null);
					}
				else
					Warning(true, $"W4343-10: stream content source was not accepted.", source);
				}
			else
				Warning(true, $"W4343-11: stream content source was not specified.");

			return locator;
			}


		private bool IsLocalRepository(IRepositoryLocator argument)
			{
			return "." == argument.Location;
			}


		private Task<T> QueueEventAsync<T>(T e)
				where T : WaitableEventBase
			{
			// The end callback rethrows the event's error, so awaiting the task surfaces handler
			// failures.
			var task = Task.Factory.FromAsync(QueueEvent(e),
				(u) => e.WaitAndValidate());

			return task;
			}


		// get repository bindings of all replicators...
		private RepositoryLocatorList GetRepositoryBindings()
			{
			RepositoryLocatorList locators;

			lock(_replications)
				{
				locators = new RepositoryLocatorList(_replications.Select((r) => r.Key));
				}

			// return these bindings as cloned objets...
			return locators;
			}


		private RepositoryLocatorList ConvertRepositoryBindings(object argument)
			{
			// generate repository bindings for verification...
			while(true)
				{
				switch(argument)
					{
					case null:
						return null;

					case IEnumerable<string> uris:
						return new RepositoryLocatorList(RepositoryManager.Lookup(uris));

					case IRepositoryBindingSource rbs:
						return rbs.GetRepositories();

					// by handling as change-object, type inference finds bounding object...
					// this may be null if the change was never repository aware...
					case Change change:
						// A Change is unwrapped to its BindingSource and the loop classifies that
						// value; a null source ends in the null case.
						argument = change.BindingSource;
						// defer inference to processing containing bounding object...
						break;

					default:
						Warning(true, $"W5016-12: repository binding argument [{argument}] was not accepted.");
						return null;
					}
				}
			}


		// mount processing state...
		private class Mounting : StateBase
			{
			public MountEvent Trigger { get; }

			public Mounting(MountEvent trigger) { Trigger = trigger; }
			}



		// mounted processing state...
		private class Mounted : StateBase
			{
			public MountCompleteEvent E { get; }
			public INamespace IO => E.NSIO;

			public Mounted(MountCompleteEvent e) { E = e; }
			}

		// disposing state...
		private class Disposing : StateBase
			{
			public Disposing() { }
			}

		// failed state...
		private class Failed : StateBase
			{
			public Exception Error { get; }

			public Failed(Exception error) { Error = error; }
			}



		// -------------------------------------------------------------
		// mount event...
		// -------------------------------------------------------------
		private class MountEvent : WaitableEventBase
			{
			public string ContainerFile { get; }
			public string CollectionURI { get; }
			public string RepositoryURI { get; }

			public MountEvent(string localfile, string ruri, string colluri)
				{
				ContainerFile = localfile;
				RepositoryURI = ruri;
				CollectionURI = colluri;
				}
			}


		private class MountCompleteEvent : EventBase
			{
			public INamespace NSIO { get; }

			public MountCompleteEvent(INamespace nsio) { NSIO = nsio; }
			}



		// -------------------------------------------------------------
		// replication events...
		// -------------------------------------------------------------

		// repository bind...
		private class RepositoryBindEvent : WaitableEventBase
			{
			public IRepositoryLocator Repository { get; }
			public ReplicationBindParameters Parameters { get; }
			public CollectionPublisherStatus Status;

			public RepositoryBindEvent(IRepositoryLocator repository, ReplicationBindParameters parameters)
				{
				Repository = repository;
				Parameters = parameters ?? new ReplicationBindParameters();
				}
			}


		// replication PUSH ...
		private class ReplicationPushEvent : WaitableEventBase
			{
			public IRepositoryLocator Repository { get; }

			public ReplicationPushEvent(IRepositoryLocator repository = null) { Repository = repository; }
			}


		// replication PUSH complete...
		private class PushCompletedEvent : EventBase
			{
			public PushCompletedEvent() { }
			}


		// replication PULL ...
		private class ReplicationPullEvent : WaitableEventBase
			{
			public IRepositoryLocator Repository { get; }

			public ReplicationPullEvent(IRepositoryLocator repository) { Repository = repository; }
			}


		/// <summary>
		/// Completion of this event is the task returned by Retransmit, so callers awaiting it see
		/// any error from the retransmit request.
		/// </summary>
		private class RetransmitEvent : WaitableEventTaskBase<int>
			{
			public RetransmitEvent() : base() { }
			}



		// -------------------------------------------------------------
		// processing events...
		// -------------------------------------------------------------
		private class ErrorEvent : EventBase
			{
			public Exception Error { get; }

			public ErrorEvent(Exception error) { Error = error; }
			}


		private class ChangeSetInsertedEvent : EventBase
			{
			public ChangeSetInsertedEvent() { }
			}


		private class ManifestChangedEvent : EventBase
			{
			public bool IsDeleted { get; }

			public ManifestChangedEvent(bool deleted) { IsDeleted = deleted; }
			}


		// stream write-back event...
		private class ReportStreamEvent : WaitableEventTaskBase<DORLERIA4260Stream,IStreamLocator>
			{
			public ReportStreamEvent(DORLERIA4260Stream source) : base(source) { }
			}


		// dispose sequence events...
		private class DisposeEvent : WaitableEventBase
			{
			public DisposeEvent() { }
			}


		private class DisposeCompletedEvent : EventBase
			{
			public DisposeCompletedEvent() { }
			}
		}
	}

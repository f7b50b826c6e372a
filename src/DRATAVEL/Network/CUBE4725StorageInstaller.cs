/*
 * Brings a storage up to a usable state through an event-driven state machine. Install queues an
 * InstallEvent and returns a task that finishes when the machine reaches Ready, Failed or Final.
 * Entering a state runs that state's action in OnEnterState. Each action posts an event back to
 * the queue, and the handlers choose the next state from the current one. Assessment is the
 * central decision step: it restores, creates, backs up or proceeds to content setup. After each
 * backup, restore or key creation the machine re-reads status from the database and assesses
 * again.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

using Common;
using Common.Stateful;
using DRATAVEL.Data;
using DRATAVEL.Replication;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Security;
using DRATAVEL.Diagnostics;
using DRATAVEL.Exceptions;
using DRATAVEL.Converters;

namespace DRATAVEL.Network
	{
	internal class CUBE4725StorageInstaller: StatefulObject
		{
		/// <summary>
		/// Label used both when querying the backup status and when registering the backup media.
		/// </summary>
		public const string DefaultBackupLabel = "$default";

		/// <summary>
		/// Install requests that arrive before a terminal state; all of them are completed together
		/// on entering Ready, Failed or Final.
		/// </summary>
		private readonly WaitableEventQueue<InstallEvent> _installwaiters;
		/// <summary>
		/// Counts Assessment runs across the whole life of the instance; nothing shown resets it.
		/// </summary>
		private int _assesscounter;

#region Attributes

		protected IStorageBackupFile BUP { get; private set; }

		protected string BackupMediaURLParameter
			{
			get { return FCC.Dispatcher.Configuration.ActiveBackupMediaURL; }
			}
		protected string BackupMediaURL
			{
			// The configured URL takes precedence; without one, the media URI already recorded in
			// the database backup status is used.
			get { return this.BackupMediaURLParameter ?? BackupStatus.MediaURI; }
			}
		protected bool CanCreate
			{
			// Because this is constant true, Assessment always creates new storage when there is
			// no key and no available backup.
			get { return true; }
			}

		protected IFunctionCallContext FCC { get; }
		protected StorageStatus Status { get; private set; }
		protected BackupStatus BackupStatus { get; private set; }

		protected bool EnableContentChecking { get; set; }

		protected bool IsStorageReady
			{
			// The storage counts as ready as soon as it has a storage key.
			get { return this.Status.StorageKey != null; }
			}
		protected bool IsBackupAvailable
			{
			get { return BUP?.IsAvailable ?? false; }
			}
		protected bool IsBackupRegistered
			{
			// Registered means the database reports a known disposition, independent of whether
			// the configuration names a URL.
			get { return ((BackupStatus.Disposition != BackupDisposition.Unknown)); }
			}
		protected bool IsBackupConfigured
			{
			get { return (!string.IsNullOrEmpty(this.BackupMediaURLParameter)); }
			}

		public CUBE4725StorageInstaller(IFunctionCallContext fcc)
			{
			this.FCC = fcc;
			this.Status = new StorageStatus();
			this.BackupStatus = new BackupStatus();
			this.EnableContentChecking = true;

			this._installwaiters = new WaitableEventQueue<InstallEvent>();

			// Every handler inspects the current state first; an event arriving in a state it does
			// not expect is reported as unhandled rather than acted on.
			this.AddHandler<InstallEvent>(ProcessInstall);
			this.AddHandler<PreparedEvent>(ProcessPrepared);
			this.AddHandler<CreateNewEvent>(ProcessCreateNew);
			this.AddHandler<StorageStatusEvent>(ProcessStorageStatus);
			this.AddHandler<StoragePersonalizedEvent>(ProcessStoragePersonalized);
			this.AddHandler<BackupFileEvent>(ProcessBackupFile);
			this.AddHandler<RestoreEvent>(ProcessRestore);
			this.AddHandler<BackupEvent>(ProcessBackup);
			this.AddHandler<AssessEvent>(ProcessAssess);
			this.AddHandler<ErrorEvent>(ProcessError);
			}

		protected bool Verbose
			{
			get { return ClassTrace.IsTraceEnabled(typeof(CUBE4725StorageInstallerVerboseTraceFlag)); }
			}

		protected override bool ShowEvents
			{
			get { return ClassTrace.IsTraceEnabled(typeof(CUBE4725StorageInstallerEventsTraceFlag)); }
			}
		protected bool ShowWarnings
			{
			get { return Verbose || ClassTrace.IsTraceEnabled(typeof(DRATAVELWarningsTraceFlag)); }
			}
		protected bool ShowSummary
			{
			get { return Verbose || ClassTrace.IsTraceEnabled(typeof(CUBE4725StorageInstallerSummaryTraceFlag)); }
			}
		#endregion
#region Infrastructure

		protected void Check(bool condition, string message)
			{
			if(!condition)
				throw new ApplicationException(message);
			}

#endregion
#region API

		/// <summary>
		/// The task yields Status on Ready, or faults with the stored error on Failed, or with
		/// ObjectDisposedException on Final.
		/// </summary>
		public Task<StorageStatus>	Install() { return (QueueEvent(new InstallEvent()).Task); }

		#endregion
#region Actions

		protected override void OnEnterState(StateBase snew)
			{
			// The base class runs first, then the action of the new state; most actions post their
			// outcome as a queued event instead of changing state directly.
			base.OnEnterState(snew);

			if(snew is StorageInquiry)
				this.StorageStatusRead();
			else if(snew is StorageSetup)
				this.StorageCreate();
			else if(snew is BackupInquiry)
				this.BackupFileAcquire();
			else if(snew is BackupRunning)
				this.BackupToFile();
			else if(snew is RestoreRunning)
				this.RestoreFromFile();
			else if(snew is ContentSetup)
				this.ContentContainerSetup();
			else if(snew is ContentChecking)
				this.CheckContent();
			else if(snew is Ready)
				this.OnEnterReady();
			else if(snew is Failed f)
				_installwaiters.Complete(f.Error, null);
			else if(snew is Final)
				_installwaiters.Complete(new ObjectDisposedException("CUBE4725StorageInstaller"), null);
			}
		private void CompletePrepare(Task task)
			{
			QueueEvent<AssessEvent>(new AssessEvent());
			}
		/// <summary>
		/// Logs the key in short form when summary tracing is on, then gives every waiting Install
		/// call the current Status.
		/// </summary>
		private void OnEnterReady()
			{
			if(this.ShowSummary)
				Log.Create(LogSeverity.success).WithHeader("M4727-05: CUBE storage READY with storage-key " + DigestFormatter.To20String(this.Status.StorageKey) + ".").Submit();
			_installwaiters.Complete(null, e => e.Result = this.Status);
			}

#endregion
#region Event Processing

		private void ProcessInstall(InstallEvent e)
			{
			bool q = false;
			Exception x = null;

			// The first Install starts the machine; entering StorageInquiry reads status
			// synchronously, but its result is only queued, so the state is still non-terminal
			// below.
			if(this.State is Initial)
				{
				SetState(new StorageInquiry());
				}

			if(this.State is Ready)
				{
				e.Result = Status;
				}
			else if(this.State is Failed f)
				{
				x = f.Error;
				}
			else
				q = _installwaiters.Enqueue(e);

			// Completes immediately when Ready or Failed, with x null on success; an event that
			// was queued is finished later through _installwaiters.
			if(!q)
				e.Complete(x);
			}
		private void ProcessStorageStatus(StorageStatusEvent e)
			{
			if(this.State is StorageInquiry)
				{
				this.Status = e.StorageStatus;
				// BackupStatus is null when the storage has no key, so the previous value is kept
				// in that case.
				this.BackupStatus = e.BackupStatus ?? this.BackupStatus;
				// Without any backup media the backup file step is skipped and assessment follows
				// directly; otherwise BackupInquiry opens the file first.
				if(this.BackupMediaURL == null)
					{
					QueueEvent<AssessEvent>(new AssessEvent());
					}
				else
					{
					SetState(new BackupInquiry());
					}
				}
			else ReportUnhandledEvent(e); // LOST STATE
			}
		private void ProcessStoragePersonalized(StoragePersonalizedEvent e)
			{
			if(this.State is StorageSetup)
				{
				// Returns to StorageInquiry so that the newly assigned key is read back from the
				// database before the next assessment.
				SetState(new StorageInquiry());
				}
			else ReportUnhandledEvent(e); // LOST STATE
			}
		private void ProcessBackupFile(BackupFileEvent e)
			{
			if(this.State is BackupInquiry)
				{
				// BackupInquiry derives from Preparing, so the AssessEvent queued here reaches
				// Assessment.
				this.BUP = e.BUP;
				QueueEvent<AssessEvent>(new AssessEvent());
				}
			else ReportUnhandledEvent(e); // LOST STATE
			}

		private void ProcessAssess(AssessEvent e)
			{
			if(this.State is Preparing)
				this.Assessment();
			else if(this.State is BackupRunning)
				SetState(new StorageInquiry());
			else if(this.State is RestoreRunning)
				SetState(new StorageInquiry());
			else
				ReportUnhandledEvent(e); // LOST STATE
			}
		private void ProcessBackup(BackupEvent e)
			{
			if(this.State is Preparing)
				SetState(new BackupRunning());
			else ReportUnhandledEvent(e); // LOST STATE
			}
		private void ProcessRestore(RestoreEvent e)
			{
			if(this.State is Preparing)
				SetState(new RestoreRunning());
			else ReportUnhandledEvent(e); // LOST STATE
			}

		private void ProcessPrepared(PreparedEvent e)
			{
			// A single event type drives three steps in turn: Preparing to ContentSetup,
			// ContentSetup to ContentChecking or Ready, and ContentChecking to Ready.
			if(this.State is Preparing)
				SetState(new ContentSetup());
			else if(this.State is ContentSetup)
				SetState(this.EnableContentChecking ? new ContentChecking() : new Ready());
			else if(this.State is ContentChecking)
				SetState(new Ready());
			else
				ReportUnhandledEvent(e); // LOST STATE
			}
		private void ProcessCreateNew(CreateNewEvent e)
			{
			if(this.State is Preparing)
				SetState(new StorageSetup());
			else ReportUnhandledEvent(e); // LOST STATE
			}
		private void ProcessError(ErrorEvent e)
			{
			// Any error outside a terminal state moves to Failed, whose entry completes all
			// waiters with that error.
			if((this.State is Failed) || (this.State is Final))
				this.ReportUnhandledEvent(e); // LOST STATE
			else
				SetState(new Failed(e.Error));
			}

#endregion
#region Actions

		private void StorageStatusRead()
			{
			try
				{
				StorageStatus sstatus = this.FCC.DA.Status(new StatusRequest()).Items.OfType<StorageStatus>().TheOneAndOnly();
				// Backup status is only queried once a storage key exists; otherwise null is
				// passed on.
				BackupStatus bstatus = sstatus.StorageKey == null ? null : this.FCC.DA.BackupInquiry(null, DefaultBackupLabel);
				Trace(this.Verbose, "M4725-03: CUBE storage STATUS from database:", new
				    {
				    sstatus,
				    bstatus
				    }.ToDebugString());
				QueueEvent<StorageStatusEvent>(new StorageStatusEvent(sstatus, bstatus));
				}
			catch(Exception e)
				{
				QueueEvent<ErrorEvent>(new ErrorEvent(e));
				}
			}

		private void StorageCreate()
			{
			try
				{
				DateTime ts = UniqueTimeSource.GetUniqueTime();
				// The identifier joins the machine name with the unique timestamp in base 36; its
				// SHA-256 hash becomes the storage key, with the same timestamp recorded.
				string id = Environment.MachineName + ":" + DateTimeEncoding.EncodeBase36(ts);
				this.StorageIdentifierSet(id.ToSHA256(), ts, false);
				QueueEvent<StoragePersonalizedEvent>(new StoragePersonalizedEvent());
				}
			catch(Exception e)
				{
				QueueEvent<ErrorEvent>(new ErrorEvent(e));
				}
			}

		private void StorageIdentifierSet(byte[] storagekey, DateTime? ts = null, bool frombackup = false)
			{
			// A missing timestamp is replaced with a fresh unique time, as happens when a key is
			// adopted from a backup.
			ConfigurationRequest r = new ConfigurationRequest()
				{
				Timestamp = ts ?? UniqueTimeSource.GetUniqueTime(),
				Action = ConfigurationAction.StorageKeyAssign,
				Argument2Key = storagekey
				};
			ConfigurationResponse dr = this.FCC.DA.ConfigurationControl(r);
			Trace(this.Verbose, "M4366-05: CUBE storage identifier " + DigestFormatter.To20String(storagekey) + " assigned" + (frombackup ? " from backup" : " new") + ":",
                dr.ToDebugString());
			}

		private void StorageCreateComplete(Task task)
			{
			Exception e = task.Exception;
			if(e != null)
				QueueEvent<ErrorEvent>(new ErrorEvent(e));
			else 
				QueueEvent<AssessEvent>(new AssessEvent());
			}

		private async void BackupFileAcquire()
			{
			try
				{
				// The method is async void, so every failure must be caught here and turned into
				// an ErrorEvent; nothing can be awaited by the caller.
				CUBE4711BackupFile bup = await BackupFileManager.OpenFile(this.BackupMediaURL, this.FCC.LSR);
				Trace(this.Verbose, "R4724-01: CUBE storage BACKUP using file [" + bup?.ToString() + "].", new { fileName = bup.FileName, headerTimeStamp = bup.LastRTS.ToString("O"), isAvailable = bup.IsAvailable }.ToDebugString());
				QueueEvent<BackupFileEvent>(new BackupFileEvent(bup));
				}
			catch(Exception e)
				{
				Exception x = e.PruneToSignificant();
				// Exceptions from outside namespaces starting with "CUBE" are wrapped in a
				// CubeStorageException, while CUBE exceptions pass through unchanged.
				if(!x.GetType().Namespace.StartsWith("CUBE"))
					x = new CubeStorageException("E4737-12: CUBE storage BACKUP error.", x);
				Warning(true, "E4737-12: CUBE storage BACKUP acquisition failed:", this.BackupMediaURL, x);
				QueueEvent<ErrorEvent>(new ErrorEvent(x));
				}
			}

		private bool BackupCheck()
			{
			bool backupReady = true;
			// A key mismatch is fatal. A missing BUP or header yields a null key, which differs
			// from any assigned key.
			if(ByteArrayComparer.CompareS(this.Status.StorageKey, this.BUP?.Header?.StorageKey) != 0)
				{
				throw new CubeConfigurationException("E4724-05: CUBE backup storage-key mismatch", null);
				}
			DateTime bupDateTime = DateTimeConverter.NormalizeTimestamp(this.BUP.LastRTS);
			DateTime apiDateTime = DateTimeConverter.NormalizeTimestamp(this.FCC.DA.ReplicationStatus(null, null).LastModified);
			// Both timestamps are normalised before comparing. For example, a backup at 10:00 and
			// a catalog at 10:05 queue BackupEvent, while the reverse queues RestoreEvent. True is
			// returned only when they are equal or both are MinValue, the empty-storage case.
			if(bupDateTime == DateTime.MinValue && apiDateTime == DateTime.MinValue)
				Trace(Verbose, "M5134-05: CUBE storage is currently empty.");
			else if(bupDateTime < apiDateTime)
				{
				Warning(true, "W4725-09: CUBE storage BACKUP is NOT up-to-date:", new
					{
					bupDateTime,
					apiDateTime
					}.ToDebugString());
				QueueEvent<BackupEvent>(new BackupEvent());
				backupReady = false;
				}
			else if(apiDateTime < bupDateTime)
				{
				Warning(true, "W4726-17: CUBE storage catalog is NOT up-to-date:", new
					{
					bupDateTime,
					apiDateTime
					}.ToDebugString());
				QueueEvent<RestoreEvent>(new RestoreEvent());
				backupReady = false;
				}
			else
				{
                Trace(this.Verbose, "M4725-08: CUBE storage BACKUP is up-to-date.");
				}
			return backupReady;
			}

		private void BackupRegistrationCheck()
			{
			// A configured URL that differs from the registered URI throws; a non-Active
			// disposition, or a registration without configuration, only warns.
			if(this.IsBackupConfigured)
				{
				if(this.IsBackupRegistered)
					{
					if(this.BackupMediaURLParameter != this.BackupStatus.MediaURI)
						throw new CubeConfigurationException("E4726-01: backup media mismatch.", null);
					}
				if(this.BackupStatus.Disposition != BackupDisposition.Active)
					Warning(true, "W5133-04: backup status disposition " + this.BackupStatus.Disposition.ToString().ToLower() + ".");
				}
			else
				{
				if(this.IsBackupRegistered)
					Warning(true, "W4726-02: backup registered, but not configured.");
				}
			}

		private void BackupRegistrationUpdate()
			{
			// Registers the effective media URL under the default label as Active, whether that
			// URL came from configuration or from the stored status.
			BackupParameters brq = new BackupParameters()
				{
				MediaURI = this.BackupMediaURL,
				BackupLabel = DefaultBackupLabel,
				Disposition = BackupDisposition.Active
				};
			BackupStatus bstatus = this.FCC.DA.BackupSetup(brq);
			Trace(this.Verbose, "M4726-13: CUBE storage BACKUP register default:",
			    brq.ToDebugString(),
			    bstatus.ToDebugString());
			}

		private async void BackupToFile()
			{
			Stopwatch watch = Stopwatch.StartNew();
			try
				{
				await BackupOperations.Backup(this.FCC.Dispatcher.GetConnection, this.BUP);
				Log.Success("M4726-14: CUBE storage BACKUP completed in " + watch.Elapsed.TotalSeconds.ToString("0.000") + "s.");
				// Assessing from BackupRunning sends the machine back to StorageInquiry to re-read
				// the status after the backup.
				QueueEvent<AssessEvent>(new AssessEvent());
				}
			catch(Exception e)
				{
				QueueEvent<ErrorEvent>(new ErrorEvent(e));
				}
			}

		private async void RestoreFromFile()
			{
			try
				{
				// A storage without a key first adopts the backup header's key, so the re-read
				// status later matches the file in BackupCheck.
				if(Status.StorageKey == null)
					this.StorageIdentifierSet(BUP.Header.StorageKey, frombackup: true);

				await BackupOperations.Restore(this.FCC.Dispatcher.GetConnection, BUP, (IRepositoryCertificateCache)this.FCC.Dispatcher.Server.CCM);
				// After a successful restore the backup media is registered as Active before
				// assessing again.
				this.BackupRegistrationUpdate();
				Log.Success("M4726-14: CUBE storage RESTORE completed.");
				QueueEvent<AssessEvent>(new AssessEvent());
				}
			catch(Exception e)
				{
				QueueEvent<ErrorEvent>(new ErrorEvent(e));
				}
			}
		private void ContentContainerSetup()
			{
			try
				{
				// The local physical location is registered as a content container; success
				// advances ContentSetup through PreparedEvent.
				string pathUri = this.FCC.LSR.PhysicalLocation;
				ContentContainerStatus status = this.FCC.DA.ContentContainerRegister(pathUri);
				if(this.Verbose)
					Log.Create(LogSeverity.network).WithHeader("M4729-15: CUBE storage CONTAINER using " + pathUri.Quote() + ":").WithFormattedData(status).Submit();

				QueueEvent<PreparedEvent>(new PreparedEvent());
				}
			catch(Exception e)
				{
				QueueEvent<ErrorEvent>(new ErrorEvent(e));
				}
			}
		private void CheckContent()
			{
			CUBE4729ContentTracker tracker = new CUBE4729ContentTracker();
			try
				{
				this.ReadContainers(tracker);
				this.ReadContents(tracker);

				ContentTrackerSummary summary = tracker.Summary;
				// Missing streams raise the log to warning severity and force it out even without
				// verbose tracing; the check itself still counts as success.
				if(this.Verbose || 0 < summary.NumberOfMissingStreams)
					Log.Create((0 < summary.NumberOfMissingStreams) ? LogSeverity.warning : LogSeverity.network)
						.WithHeader("R4728-08: CUBE storage CONTENT check was missing " + summary.NumberOfMissingStreams + " stream(s):")
						.WithFormattedData(new { RootLocation = this.FCC.LSR?.PhysicalLocation })
						.WithFormattedData(tracker.Containers)
						.WithFormattedData(tracker.Summary)
						.Submit();
				QueueEvent<PreparedEvent>(new PreparedEvent());
				}
			catch(Exception e)
				{
				QueueEvent<ErrorEvent>(new ErrorEvent(e));
				}
			}

		private void ReadContainers(CUBE4729ContentTracker tracker)
			{
			ContentContainerCollection cc = this.FCC.DA.ContentContainers();
			// A container that fails to enumerate is logged and skipped, so one bad container does
			// not fail the whole check.
			foreach(ContentContainerStatus container in cc.Containers)
				{
				try
				    {
					Trace(this.Verbose, "M4729-16: CUBE storage CONTENT enumerate container " + container.ContainerURI.Quote() + " ...");

					tracker.AddContainer(container);
					}
				catch(Exception e)
				    {
					Warning(true, "W4826-01: CUBE storage CONTENT container " + container.ContainerURI.Quote() + " unavailable: " + e.Message, e);
					}
				}
			}

		private void ReadContents(CUBE4729ContentTracker tracker)
			{
			int cursor = 0;
			ContentStatusCollection cx;
			// Pages of up to 100 entries are fetched, each continuing from the previous page's
			// LastKey; the loop ends after the first empty page, which is still passed to the
			// tracker.
			do	{
				cx = this.FCC.DA.ContentListing(cursor, 100);
				cursor = cx.LastKey;
				tracker.AddContents(cx);
				}
			while(cx.Contents.Any());
			}

		private void Assessment()
			{
			if(this.Verbose)
				{
                // The flags in parentheses show, in order, storage key present, backup configured,
                // backup registered and backup file available; a blank means false.
                Log.Create(LogSeverity.highlight).WithHeader("M4726-03: CUBE storage ASSESSMENT (" + this._assesscounter + ") in state [" + this.State + "] (" + (IsStorageReady ? "S" : " ") + (IsBackupConfigured ? "b" : " ") + (IsBackupRegistered ? "r" : " ") + (IsBackupAvailable ? "B" : " ") + ") ...")
					.WithFormattedData(this.Status)
					.WithFormattedData(this.BackupStatus)
					.WithFormattedData(new { backupUrl = this.BackupMediaURL, bupStorageKey = BUP?.Header?.StorageKey, bupIsAvailable = BUP?.IsAvailable, bupHeaderTime = BUP?.LastRTS })
                    .Submit();
                }

			try
				{
				// The counter is incremented before the test, so calls one to four pass and the
				// fifth throws, which fails the machine.
				Check(++this._assesscounter < 5, "E4726-16: assessment retry limit exceeded.");
				if(!this.IsStorageReady)
					{
					// CASE ONE: Storage key is missing.
					if(this.IsBackupAvailable)
						{
						// (1) File exists or is creating.
						Trace(this.Verbose, "M5131-05: storage missing, backup available, restore ...");
						QueueEvent<RestoreEvent>(new RestoreEvent());
						}
					else if(this.CanCreate)
						{
						// (2) Dispatcher session is a "creator".
						QueueEvent<CreateNewEvent>(new CreateNewEvent());
						}
					else throw new CubeConfigurationException("E4725-07: CUBE storage unavailable.", null);
					}
				else
					{
					// With a key present, registration consistency is checked first; a URL
					// mismatch throws before any backup step.
					this.BackupRegistrationCheck();
					if(this.IsBackupAvailable)
						{
						// CASE TWO: Storage key is present, backup file independently exists.
						this.BackupRegistrationUpdate();
						// BackupCheck may instead queue a backup or restore, in which case that
						// operation leads back here through StorageInquiry.
						if(this.BackupCheck())
							QueueEvent<PreparedEvent>(new PreparedEvent());
						}
					else if(this.IsBackupConfigured)
						{
						// (1) Storage exists, backup URL is configured, storage not backed-up.
						Check(this.BUP != null, "E4726-11: backup-file required.");
						this.BackupRegistrationUpdate();
						QueueEvent<BackupEvent>(new BackupEvent());
						}
					else
						{
						// (2) Storage exists, backup is not configured.
						Warning(this.ShowWarnings, "W4726-12: HAZARD: CUBE storage BACKUP not enabled.");
						QueueEvent<PreparedEvent>(new PreparedEvent());
						}
					}
				}
			catch(Exception e)
				{
				QueueEvent<ErrorEvent>(new ErrorEvent(e));
				}
			}

		#endregion
#region State

		/// <summary>
		/// StorageInquiry and BackupInquiry derive from this base, and only states of this kind
		/// accept assess, backup, restore, create and the first prepared event.
		/// </summary>
		private abstract class Preparing: StateBase
			{
			protected Preparing()
				{
				}
			}
		private class StorageInquiry: Preparing
			{
			public StorageInquiry()
				{
				}
			}
		/// <summary>
		/// Not a Preparing state, so an AssessEvent arriving here is reported as unhandled;
		/// progress comes only from StoragePersonalizedEvent.
		/// </summary>
		private class StorageSetup: StateBase
			{
			public StorageSetup()
				{
				}
			}
		private class BackupInquiry: Preparing
			{
			public BackupInquiry()
				{
				}
			}
		private class BackupRunning: StateBase
			{
			public BackupRunning()
				{
				}
			}
		private class RestoreRunning: StateBase
			{
			public RestoreRunning()
				{
				}
			}
		private class ContentSetup: StateBase
			{
			public ContentSetup()
				{
				}
			}
		private class ContentChecking: StateBase
			{
			public ContentChecking()
				{
				}
			}

		private class Ready: StateBase
			{
			public Ready()
				{
				}
			}
		private class Failed: StateBase
			{
			public Exception Error { get; }
			public Failed(Exception error)
				{
				this.Error = error;
				}
			}
		#endregion
#region Event

		private class InstallEvent: WaitableEventTaskBase<StorageStatus>
			{
			}
		private class AssessEvent: EventBase
			{
			}
		private class CreateNewEvent: EventBase
			{
			}
		private class StoragePersonalizedEvent: EventBase
			{
			}
		private class RestoreEvent: EventBase
			{
			}
		private class BackupEvent: EventBase
			{
			}
		private class PreparedEvent: EventBase
			{
			}

		private class StorageStatusEvent: EventBase
			{
			public StorageStatus StorageStatus { get; }
			public BackupStatus BackupStatus { get; }
			public StorageStatusEvent(StorageStatus sstatus, BackupStatus bstatus)
				{
				// Storage status is required; backup status may be null when the storage has no
				// key yet.
				this.StorageStatus = sstatus ?? throw new ArgumentNullException(nameof(sstatus));
				this.BackupStatus = bstatus;
				}
			}
		private class BackupFileEvent: EventBase
			{
			public IStorageBackupFile BUP { get; }
			public BackupFileEvent(IStorageBackupFile bup)
				{
				this.BUP = bup;
				}
			}

		private class ErrorEvent: EventBase
			{
			public Exception Error { get; }
			public ErrorEvent(Exception error)
				{
				this.Error = error;
				}
			}
		#endregion
		}
	}

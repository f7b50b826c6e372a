using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using DORLERIA.Manifest;
using DORLERIA.Repositories.Data;
using DORLERIA.Security;
using DORLERIA.Streams;
using DORLERIA.Streams.IO;
using Common;
using Common.Stateful;
using Security.Context;

namespace DORLERIA.Repositories
{
	/// <summary>
	/// Tools for monitoring the statues of repositories.
	/// </summary>
	/// <remarks>
	/// This object is tasked with monitoring and exposing the session and manifest statuses for a repository.  The
	/// primary use of such monitoring is in consumer applications.
	/// </remarks>
	internal class RepositorySessionMonitor : StatefulObject
	{
		/// <summary>
		/// Ready.Expires is set this far ahead, so a cached session status is returned without a
		/// new inquiry for 12 seconds.
		/// </summary>
		private const Double StatusTTL         =  12D; // A status is assumed valid for this many seconds.
		/// <summary>
		/// A Failed state younger than this answers status requests with its stored error unless
		/// nocache is set; it is also the lower bound of the retry delay.
		/// </summary>
		private const Double FailStateTTLInitial  =   5D; // A status is held in failed state for this many at least seconds.
		/// <summary>
		/// Upper bound handed to the retry delay, so repeated failures never wait more than 90
		/// seconds between automatic retries.
		/// </summary>
		private const Double FailStateTTLMaximum  =  90D; // A status is held in failed state for this many at least seconds.

		/// <summary>
		/// Callers waiting for a Ready or Failed outcome; on Ready they are requeued as fresh
		/// events, on Failed they complete with the error.
		/// </summary>
		private readonly WaitableEventQueue<WaitableEvent>                        _readywaiters;
		/// <summary>
		/// Callers waiting on a manifest inquiry; completed when the monitor returns to Ready or
		/// enters Failed.
		/// </summary>
		private readonly WaitableEventQueue<GetManifestEvent>                     _manifestwaiters;
		/// <summary>
		/// Set after the first status error is logged so that later errors stay quiet until Ready
		/// is reached again.
		/// </summary>
		private bool                                                              _wasfailed;

		/* - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -*\
			The specific states, by design, are implemented as hidden nested classes so as to ensure state property
			access is only though mutator methods declared within the parent object itself.
		\* - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - */

		/// <summary>
		/// The entered state from <see cref="ManifestInquiry"/> to <see cref="Ready"/>.
		/// </summary>
		private class StatusInquiry : StateBase
		{
			/// <summary>
			/// Construct this state.
			/// </summary>
			public StatusInquiry()
			{
			}
		}

		/// <summary>
		/// The entered state from <see cref="Ready"/> to <see cref="StatusInquiry"/> then back to <see cref="Ready"/>
		/// after completion of inquiry.
		/// </summary>
		private class ManifestInquiry : StateBase
		{
			/// <summary>
			/// The <see cref="Ready"/> state to return to.
			/// </summary>
			public Ready Previous { get; }

			/// <summary>
			/// Initializes a new object instance.
			/// </summary>
			/// <param name="previous">The <see cref="Ready"/> state to return to.</param>
			public ManifestInquiry(Ready previous)
			{
				// The same Ready instance is restored after the inquiry, so its Expires and
				// SessionStatus survive a manifest lookup.
				Previous = previous;
			}
		}

		/// <summary>
		/// The state entered from <see cref="StatusInquiry"/>.
		/// </summary>
		private class Ready : StateBase
		{
			/// <summary>
			/// The repository inquiry result.
			/// </summary>
			public RepositorySessionStatus SessionStatus { get; }

			/// <summary>
			/// The last recorded manifest.
			/// </summary>
			public IManifestEntry Manifest { get; set; }

			/// <summary>
			/// The last recorded manifest error.
			/// </summary>
			public Exception ManifestError { get; set; }

			/// <summary>
			/// The next time a new inquiry should be started.
			/// </summary>
			public DateTime Expires { get; set; }

			/// <summary>
			/// Determines whether status as expried.
			/// </summary>
			public bool IsExpired => (Expires <= DateTime.UtcNow);

			/// <summary>
			/// Construct this state.
			/// </summary>
			/// <param name="status">The repository inquiry result.</param>
			public Ready(RepositorySessionStatus status)
			{
				this.SessionStatus = status;
				// Expiry starts at construction, so the TTL counts from when the inquiry result
				// was accepted.
				this.Expires = DateTime.UtcNow.AddSeconds(StatusTTL);
			}
		}

		/// <summary>
		/// The entered state from <see cref="StatusInquiry"/>.
		/// </summary>
		private class Failed : StateBase
		{
			/// <summary>
			/// The error that occured.
			/// </summary>
			public Exception Error { get; }

			public DateTime TimeEntered { get; }

			/// <summary>
			/// Construct this state.
			/// </summary>
			/// <param name="error">The error that occured.</param>
			public Failed(Exception error)
			{
				Error = error;
				// Compared against FailStateTTLInitial in ProcessGetStatus to decide whether the
				// cached error may still be returned.
				TimeEntered = DateTime.UtcNow;
			}
		}

		/* - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -*\
			Events
		\* - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - */

		/// <summary>
		/// The event for receiving repository session status.
		/// </summary>
		private class GetStatusEvent : WaitableEventTaskBase<RepositorySessionStatus>
		{
			/// <summary>
			/// Whether to verify open a connection and clear cached status.
			/// </summary>
			public Boolean NoCache { get; }

			/// <summary>
			/// Construct the event.
			/// </summary>
			/// <param name="nocache">Whether to verify open a connection and clear cached status.</param>
			public GetStatusEvent(Boolean nocache)
			{
				NoCache = nocache;
			}
		}

		/// <summary>
		/// The event for receiving repository session status.
		/// </summary>
		private class GetManifestEvent : WaitableEventTaskBase<IManifestEntry>
		{
		}

		/// <summary>
		/// The traking event for session inquiry completion notification.
		/// </summary>
		private class InquiryCompletedEvent : EventBase
		{
			/// <summary>
			/// The status that resulted.
			/// </summary>
			public RepositorySessionStatus Status { get; }

			/// <summary>
			/// Construct the event.
			/// </summary>
			/// <param name="status">The status that resulted from the inquiry.</param>
			public InquiryCompletedEvent(RepositorySessionStatus status)
			{
				Status = status;
			}
		}

		/// <summary>
		/// The traking event for session inquiry completion notification.
		/// </summary>
		private class ManifestCompletedEvent : EventBase
		{
			/// <summary>
			/// The status that resulted.
			/// </summary>
			public IManifestEntry Result { get; }

			/// <summary>
			/// Construct the event.
			/// </summary>
			/// <param name="result">The manifest that resulted from the inquiry.</param>
			public ManifestCompletedEvent(IManifestEntry result)
			{
				Result = result;
			}
		}

		/// <summary>
		/// The event for reporting an error during inquiry.
		/// </summary>
		private class ErrorEvent : EventBase
		{
			public Exception Error { get; }

			/// <summary>
			/// Construct the event.
			/// </summary>
			/// <param name="error">The error that is being reported.</param>
			public ErrorEvent(Exception error)
			{
				Error = error;
			}
		}
		
		/* - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -*\
			Properties
		\* - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - */

		/// <summary>
		/// This monitor's unique ID.
		/// </summary>
		protected Int32 ID { get; }

		/// <summary>
		/// The parent monitor the manages this session.
		/// </summary>
		internal RepositoryMonitor Parent { get; }

		/// <summary>
		/// The repository identified by the <see cref="Location"/> property.
		/// </summary>
		public IRepositoryLocator Repository { get; }

		/// <summary>
		/// The credentials required to access the repository.
		/// </summary>
		protected ISecurityContext Security { get; }

		/// <summary>
		/// The manifest entry managed by <see cref="GetManifest"/> and <see cref="ManifestStart"/>.
		/// </summary>
		protected IManifestEntry ManifestEntry { get; private set; }

		/// <summary>
		/// The user name with which this monitor is associated.
		/// </summary>
		public String UserName => Security?.UserName ?? "anonymous";

		/// <summary>
		/// The scheduled timers.
		/// </summary>
		private TimerScheduler Timers => TimerScheduler.Instance;

		/// <summary>
		/// The session retry policy.
		/// </summary>
		private SigmoidTimer RetryDelay { get; }

		/* - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -*\
			Constructors
		\* - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - */

		/// <summary>
		/// Construct the monitor for a single repositor ySession.
		/// </summary>
		/// <param name="parent">The parent monitoring this session.</param>
		/// <param name="repository">The repository to monitor.</param>
		/// <param name="security">The credentials required to access the repository.</param>
		public RepositorySessionMonitor(RepositoryMonitor parent, IRepositoryLocator repository, ISecurityContext security)
		{
			this.Parent     = parent;
			this.Repository = repository;
			this.ID         = DORLERIA.Diagnostics.ObjectIDFactory.Allocate();
			this.Security   = security;
			// Failures pass Report(false) to this timer and entering Ready passes Report(true);
			// its Timeout schedules the next retry.
			this.RetryDelay = new SigmoidTimer
							{
								MinimumDelay = FailStateTTLInitial,
								MaximumDelay = FailStateTTLMaximum
							};

			// Setup member data.
			this._readywaiters    = new WaitableEventQueue<WaitableEvent>();
			this._manifestwaiters = new WaitableEventQueue<GetManifestEvent>();

			// Setup event routing.
			AddHandler<GetStatusEvent>(ProcessGetStatus);
			// Every state change happens inside these handlers, run by the queued event loop, so
			// completion callbacks from other threads only queue events.
			AddHandler<InquiryCompletedEvent>(ProcessInquiryCompleted);
			AddHandler<GetManifestEvent>(ProcessGetManifest);
			AddHandler<ManifestCompletedEvent>(ProcessManifestCompleted);
			AddHandler<ErrorEvent>(ProcessError);
		}
	
		/// <summary>
		/// Renders a user-friendly product name with ID.
		/// </summary>
		/// <returns>A string for debugging.</returns>
		public override string ToString() => $"{GetType().Name}({ID})";

		/* - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -*\
			Debugging
		\* - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - */

		protected Boolean Verbose => false;
		protected override Boolean ShowEvents => ClassTrace.IsTraceEnabled(typeof(DORLERIA.Diagnostics.RepositorySessionEventsTraceFlag));

		/* - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -*\
			Public Async
		\* - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - */

		/// <summary>
		/// Start monitoring of this session asynchronously.
		/// </summary>
		/// <param name="nocache">Whether to verify open a connection and clear cached status.</param>
		public async Task<RepositoryMonitorStatus> GetStatus(Boolean nocache = false)
		{
			String                loc    = this.Repository.Location;
			RepositoryMonitorStatus result = new RepositoryMonitorStatus
											{
												Location    = loc,
												DisplayName = this.Repository.GetDisplayName(),
												HostName    = this.Repository.HostName
											};

			try
			{
				// A session failure skips the manifest and settings steps; the exception is
				// returned in ConnectError rather than thrown.
				result.Session = await GetSessionStatus(nocache);
				// Runs after the session status because a manifest inquiry is only started from
				// Ready.
				await PopulateManifest(result);
				await PopulateSettings(result);
			}
			catch (Exception exc)
			{
				result.ConnectError = exc;
			}

			return result;
		}

		public Task<RepositorySessionStatus> GetSessionStatus(Boolean nocache) => QueueEvent(new GetStatusEvent(nocache)).Task;

		/// <summary>
		/// Start acquiring the manifest entry.
		/// </summary>
		/// <remarks>
		/// Obtaining the manifest requires having a live repository connection.
		/// </remarks>
		public Task<IManifestEntry> GetManifest()
		{
			return QueueEvent(new GetManifestEvent()).Task;
		}

		/* - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -*\
			StatefulObject
		\* - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - */

		protected override void OnEnterState(StateBase snew)
		{
			base.OnEnterState(snew);

			// The async inquiry never mutates state directly; its continuation queues an event
			// back onto the object.
			if (State is StatusInquiry)
				this.InquiryStart().ContinueWith(InquiryCompleted);
			else
			if (State is ManifestInquiry)
				this.ManifestStart().ContinueWith(ManifestCompleted);
			else if (State is Ready ready)
			{
				//If we reach the ready state, we reset the failed state holdoff.
				RetryDelay.Report(true);
				// Reaching Ready re-arms the single status-error warning in ProcessGetStatus.
				_wasfailed = false;
				// Requeued rather than completed here: each waiter is processed again against
				// Ready, which answers status events and starts a manifest inquiry for manifest
				// events.
				_readywaiters.Requeue(e => QueueEvent(e));
				//indicate if the manifest has been read previously.
				_manifestwaiters.Complete(ready.ManifestError, e =>
				{
					// A previous manifest error, if any, is passed to Complete, so waiters receive
					// the last recorded outcome instead of starting a fresh lookup.
					e.Result = ready.Manifest;
				});
			}
			else if (State is Failed f)
			{
				// Complete all pending requests with the same exception that occured.
				_readywaiters.Complete(f.Error);
				// Only the first automatic retry forces a fresh inquiry; the delay grows with each
				// Report(false) up to FailStateTTLMaximum.
				_manifestwaiters.Complete(f.Error);

				//schedule a retry delayed some amount
				Timers.SetTimeout(this, RetryDelay.Timeout, () => QueueEvent(new GetStatusEvent(true)));
			}
		}
		protected override void OnExitState(StateBase sold)
		{
			base.OnExitState(sold);
			// Leaving Failed early, for example through a nocache request, cancels the pending
			// automatic retry so it cannot fire afterwards.
			if (sold is Failed)
				Timers.CancelTimeout(this);
		}
		/* - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -*\
			ProcessEvent Callbacks
		\* - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - */

		/// <summary>
		/// Ensure the object is in an active state.
		/// </summary>
		private void Initialize()
		{
			// The first request of any kind starts the status inquiry; later calls leave the
			// current state alone.
			if (State is Initial)
				SetState(new StatusInquiry());
		}

		/// <summary>
		/// Handle a query event for session status.
		/// </summary>
		/// <param name="e"></param>
		private void ProcessGetStatus(GetStatusEvent e)
		{
			Boolean pending = false;
			Exception error = null;

			try
			{
				Initialize();

				if (State is StatusInquiry || State is ManifestInquiry)
					pending = _readywaiters.Enqueue(e);
				else if (State is Ready r)
				{
					if (r.IsExpired)
					{
						SetState(new StatusInquiry());
						pending = _readywaiters.Enqueue(e);
					}
					else
					{
						e.Result = r.SessionStatus;
					}
				}
				else if (State is Failed f)
				{
					// nocache bypasses the hold-off; otherwise the stored error is returned until
					// FailStateTTLInitial seconds have passed since the failure.
					if (e.NoCache || f.TimeEntered.AddSeconds(FailStateTTLInitial) <= DateTime.UtcNow)
					{
						SetState(new StatusInquiry());
						pending = _readywaiters.Enqueue(e);
					}
					else
					{
						error = f.Error;
					}
				}
				else
				{
					throw new InvalidOperationException($"E4629-02: session status unavailable in state [{State}].");
				}
			}
			catch (Exception exc)
			{
				if (!_wasfailed)
				{
					_wasfailed = true;
					Warning(true, "W4831-04: DORLERIA repository session monitor STATUS error:", exc);
				}
				error = exc;
			}

			// Events left in a waiter queue are completed later on a state change; everything else
			// completes now, with a result or an error.
			if (!pending)
				e.Complete(error);
		}

		/// <summary>
		/// Handles completion of an inquiry.
		/// </summary>
		/// <param name="e">The event to process.</param>
		private void ProcessInquiryCompleted(InquiryCompletedEvent e)
		{
			// A completion that arrives after another transition is reported, not applied, so a
			// stale result cannot overwrite current state.
			if (State is StatusInquiry)
				SetState(new Ready(e.Status));
			else
				ReportUnhandledEvent(e);
		}

		/// <summary>
		/// Handles completion of an inquiry.
		/// </summary>
		/// <param name="e">The event to process.</param>
		private void ProcessManifestCompleted(ManifestCompletedEvent e)
		{
			if (State is ManifestInquiry mi)
			{
				Ready previous = mi.Previous;

				previous.Manifest = e.Result;
				// A successful lookup clears the earlier error, so Ready later hands waiters the
				// manifest instead of the old exception.
				previous.ManifestError = null;
				SetState(previous);
			}
			else
				ReportUnhandledEvent(e);
		}



		/// <summary>
		/// Handle a query event for session status.
		/// </summary>
		/// <param name="e"></param>
		private void ProcessGetManifest(GetManifestEvent e)
		{
			Boolean pending = false;
			Exception error = null;

			try
			{
				Initialize();

				// Before the first status is known, manifest requests wait in the ready queue and
				// are replayed once Ready is entered.
				if (State is StatusInquiry)
					pending = _readywaiters.Enqueue(e);
				else
				if (State is Ready r)
				{
					SetState(new ManifestInquiry(r));
					pending = _manifestwaiters.Enqueue(e);
				}
				else 
				if (State is ManifestInquiry)
				{
					// Joins the lookup already running instead of starting a second one.
					pending = _manifestwaiters.Enqueue(e);
				}
				else
				{
					throw new InvalidOperationException($"E4629-03: manifest unavailable in state [{State}].");
				}
			}
			catch (Exception exc)
			{
				error = exc;
			}

			if (!pending)
				e.Complete(error);
		}

		/// <summary>
		/// Called when an error occurs from an asynchronous procedure.
		/// </summary>
		/// <param name="e"></param>
		private void ProcessError(ErrorEvent e)
		{
			Exception error = e.Error.PruneToSignificant();
			// Every error, including a manifest failure, lengthens the retry delay until Ready is
			// reached again.
			RetryDelay.Report(false);
			if (State is Failed)
				ReportUnhandledEvent(e);
			else
			if (State is ManifestInquiry mi)
			{
				Ready previous = mi.Previous;
				Warning(Verbose, "W4831-05: repository manifest inquiry failed:", error);
				previous.ManifestError = error;
				// A manifest failure does not fail the session; the monitor returns to the same
				// Ready state with the error recorded.
				SetState(previous);
			}
			else
				SetState(new Failed(error));
		}
		
		/* - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -*\
			State Support
		\* - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - */

		/// <summary>
		/// Start this object asynchronously.
		/// </summary>
		private async Task<RepositorySessionStatus> InquiryStart()
		{
			Trace(Verbose, $"M4832-08: repository {this.Repository.Location.Quote()} start STATUS inquiry ...");

			RepositorySessionStatus status = await this.Repository.GetStatus(Security);

			return status;
		}

		/// <summary>
		/// Called when the inquiry completes.
		/// </summary>
		/// <param name="t">The task that was completed.</param>
		private void InquiryCompleted(Task<RepositorySessionStatus> t)
		{
			if (t.Exception != null)
				QueueEvent(new ErrorEvent(t.Exception));
			else
			{
				// An inquiry may finish normally yet carry an error in its result; that is treated
				// the same as a thrown exception.
				Exception inquiryerr = t.Result.Error;
				if (inquiryerr != null)
				{
					QueueEvent(new ErrorEvent(inquiryerr));
				}
				else
					QueueEvent(new InquiryCompletedEvent(t.Result));
			}
		}

		/// <summary>
		/// Start acquiring a manifest during a manifest inquiry
		/// </summary>
		/// <remarks>
		/// This method is executed when entering manifest inquiry.
		/// </remarks>
		private Task<IManifestEntry> ManifestStart()
		{
			return Parent.Collections.Trust.Lookup( Repository.Location, TrustRelation.Repository );
		}

		/// <summary>
		/// Called when the manifest inquiry completes.
		/// </summary>
		/// <param name="t">The task that was completed.</param>
		private void ManifestCompleted(Task<IManifestEntry> t)
		{
			if (t.Exception != null)
				QueueEvent(new ErrorEvent(t.Exception));
			else
				QueueEvent(new ManifestCompletedEvent(t.Result));
		}

		/// <summary>
		/// Obtain and inject manifest into status data if available.
		/// </summary>
		/// <param name="result"></param>
		private async Task PopulateManifest(RepositoryMonitorStatus result)
		{
			try
			{
				// A missing entry, or an entry without a publication manifest, gives Unavailable;
				// only an exception gives Error.
				if (await GetManifest( ) is IManifestEntry entry && entry.Manifest is IPublicationManifest manifest)
				{
					result.Manifest = manifest;
					result.DisplayName = manifest.DisplayName;
					result.ManifestStatus = RepositoryManifestStatus.Available;
				}
				else
					result.ManifestStatus = RepositoryManifestStatus.Unavailable;
			}
			catch (Exception exc)
			{
				Warning(Verbose, "W4841-14: DORLERIA manifest inquiry failed: " + exc.Message, exc);
				result.ManifestStatus = RepositoryManifestStatus.Error;
				result.ManifestError = exc;
			}
		}

		/// <summary>
		/// Retrieves the settings.
		/// </summary>
		/// <param name="result"></param>
		/// <returns></returns>
		private async Task PopulateSettings(RepositoryMonitorStatus result)
		{
			IRepositoryPreferences preferences = Parent.Preferences;

			// Settings are optional; with no preferences the Settings field is left unset.
			if (preferences != null)
			{
				await preferences.Update(result.Session);
				result.Settings = await preferences.GetSettings(Repository);
			}
		}
	}
}

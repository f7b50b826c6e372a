/*
 * Base state machine for one replication run. Start queues a StartEvent, which moves the object
 * from Initial to Working and holds the start event in a waitable queue; entering Working calls
 * the subclass's OnEnterWorking, which sends the first request. Responses and service-status
 * messages are acted on only while Working: a CompleteEvent moves to Completed, while an
 * ErrorEvent or any service-status message moves to Failed. Entering Completed or Failed completes
 * the held start events, with the shared Result on success or with the error on failure.
 */
using Common;
using Common.Stateful;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Network;
using BRIVOTEC.Consensus.Serialization;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Serialization;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static Common.Stateful.StatefulObject;

namespace BRIVOTEC.Consensus.Replication
{
	abstract class ConsensusReplicationObserver : StatefulObject, IReplicationObserver
	{
		class Working : StateBase { }
		class Completed : StateBase { }
		class Failed : StateBase 
		{ 
			public Exception Error { get; }

			public Failed(Exception error)
			{
				this.Error = error;
			}
		}

		class StartEvent : WaitableEventTaskBase<ConsensusReplicationResult>
		{ }

		protected class ResponseEvent : EventBase
		{
			public RelayMessage Response { get; }

			public ResponseEvent(RelayMessage response)
			{
				this.Response = response;
			}
		}

		protected class ServiceStatusEvent : EventBase
		{
			public ServiceStatusMessage Status { get; }

			public ServiceStatusEvent(ServiceStatusMessage status)
			{
				this.Status = status;
			}
		}

		protected class CompleteEvent : EventBase 
		{ }

		protected class ErrorEvent : EventBase
		{
			public Exception Error { get; }

			public ErrorEvent(Exception error)
			{
				this.Error = error;
			}
		}


		/// <summary>
		/// Start events waiting for the run to end, so that each caller's task completes with the
		/// run's final outcome.
		/// </summary>
		readonly WaitableEventQueue<StartEvent> _triggers;

		protected TaskCompletionSource<ConsensusReplicationResult> CompletionSource { get; }

		protected IReplicationContext Context { get; }

		/// <summary>
		/// RID from the latest response or read, sent in the next request; it starts at 0.
		/// </summary>
		protected int LastRID { get; set; }

		/// <summary>
		/// Shared result that subclasses fill in and that is handed to the start events on
		/// completion.
		/// </summary>
		protected ConsensusReplicationResult Result { get; }


		public ConsensusReplicationObserver(IReplicationContext context)
		{
			this.Context = context;
			this.CompletionSource = new TaskCompletionSource<ConsensusReplicationResult>();
			this._triggers = new WaitableEventQueue<StartEvent>();
			this.Result = new ConsensusReplicationResult();

			this.AddHandler<StartEvent>(this.ProcessStart);
			this.AddHandler<ResponseEvent>(this.ProcessResponse);
			this.AddHandler<ServiceStatusEvent>(this.ProcessServiceStatus);
			this.AddHandler<CompleteEvent>(this.ProcessComplete);
			this.AddHandler<ErrorEvent>(this.ProcessError);
		}

		protected override bool ShowEvents => false;

		protected virtual bool Verbose => false;

		protected void Check(bool condition, string message = null)
		{
			// Throws instead of returning, so a failed check inside a handler surfaces as an
			// exception.
			if (!condition) throw new ApplicationException(message ?? "E4757-10: CUBE replication CHECK assertion failed.");
		}

		protected override void OnEnterState(StateBase snew)
		{
			base.OnEnterState(snew);

			if (snew is Working)
			{
				this.OnEnterWorking();
			}
			else if (snew is Completed)
			{
				// No error is passed, and each start event gets the shared Result.
				_triggers.Complete(null, e => e.Result = this.Result);
			}
			else if (snew is Failed failed)
			{
				_triggers.Complete(failed.Error, null /*don't set Result*/);
			}
		}

		void ProcessStart(StartEvent e)
		{
			bool ok = false;
			Exception error = null;

			try
			{
				// Only the first Start moves Initial to Working; a later Start while Working is
				// just queued and waits for the same run.
				if (this.State is Initial)
				{
					this.SetState(new Working());
				}

				if (this.State is Working)
				{
					ok = _triggers.Enqueue(e);
				}
			}
			catch (Exception ex)
			{
				error = ex;
			}

			// Reached when the run has already ended, when Enqueue returned false or when the
			// state change threw; the start event then completes with that exception or with a
			// null error and no Result.
			if (!ok) e.Complete(error); //synchronously complete start event
		}

		void ProcessResponse(ResponseEvent e)
		{
			if (this.State is Working)
				this.OnReceiveResponse(e.Response);
			else ReportUnhandledEvent(e);
		}

		void ProcessServiceStatus(ServiceStatusEvent e)
		{
			if (this.State is Working)
			{
				// Any service-status message while Working is treated as a failure, using its
				// ErrorMessage when there is one.
				var error = new ApplicationException(e.Status.ErrorMessage ?? "E4768-07: unspecified service-status error.");
				this.SetState(new Failed(error));
			}
			else ReportUnhandledEvent(e);
		}

		void ProcessComplete(CompleteEvent e)
		{
			if (this.State is Working)
				this.SetState(new Completed());
			else ReportUnhandledEvent(e);
		}

		void ProcessError(ErrorEvent e)
		{
			// Accepted in every state except Failed, so an error that arrives after completion
			// still moves the object to Failed.
			if (!(this.State is Failed))
				this.SetState(new Failed(e.Error));
			else ReportUnhandledEvent(e);
		}


		/// <summary>
		/// The returned task completes when the run reaches Completed or Failed, or at once if this
		/// start cannot join the run.
		/// </summary>
		public Task<ConsensusReplicationResult> Start() => QueueEvent(new StartEvent()).Task;

		public virtual IEnumerable<Message> ReceiveResponse(RelayMessage message)
		{
			QueueEvent(new ResponseEvent(message));
			// Because this is an iterator, the event is queued only when the caller enumerates the
			// result; the sequence yields no messages.
			yield break;
		}

		public virtual void ReceiveServiceStatus(ServiceStatusMessage status)
		{
			QueueEvent(new ServiceStatusEvent(status));
		}


		protected abstract void OnEnterWorking();

		protected abstract void OnReceiveResponse(RelayMessage response);

		protected void SendRequest(RelayMessage request)
		{
			// Registering before sending lets the replication service route the reply to this
			// observer even if it arrives at once.
			this.Context.Replication.RegisterRequest(request, this);
			this.Context.Send(request);
		}
	}
}

/*
 * Runs a client node that joins a named contingent and carries operations against it over the
 * network. Starting sends a service lookup, and the resolved endpoints are registered and bound.
 * The node then becomes Ready when nodes are known, or Failed after a deadline. Start and
 * operation requests that arrive before Ready wait in a queue, are replayed on Ready and are
 * failed on Failed. Work runs as events on the node's own queue. Replies are routed back to
 * operations by consensus key for master messages and by request timestamp for responses. Outgoing
 * operation messages get their addressing and timestamp filled in and an access token attached
 * before they are sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Common;
using Common.Stateful;

using BRIVOTEC.Components.Abstract;
using BRIVOTEC.Consensus.Client.Abstract;
using BRIVOTEC.Consensus.Client.Collection;
using BRIVOTEC.Consensus.Client.Events;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Consensus.Serialization;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Security;

namespace BRIVOTEC.Consensus.Client
{
	/// <summary>
	/// As a client node, receives the first update to an orderset and all updates thereafter.
	/// </summary>
	public partial class ContingentClientNode
		: UserNetworkNode, IContingentClientNode, IOperationContext
	{
		/// <summary>
		/// Operations registered per consensus key; each MasterMessage for a key is delivered to
		/// every operation in its entry, and the key is dropped again through
		/// IOperationContext.Done.
		/// </summary>
		private readonly Dictionary<ConsensusKey, OperationEntry> _operations;
		/// <summary>
		/// Outstanding requests keyed by the request message's timestamp; an incoming response is
		/// matched through its RequestTimestamp and the entry is removed, so each request is
		/// answered at most once.
		/// </summary>
		private readonly Dictionary<DateTime, Operation> _operationrequests;
		/// <summary>
		/// Holds start and operation-begin events received while Starting; on Ready they are queued
		/// again and reprocessed, and on Failed they complete with the failure.
		/// </summary>
		private readonly WaitableEventQueue<WaitableEvent> _readywaiters;

		public string ContingentName { get; }
		private ClientContingentMonitor Nodes { get; }
		public QuotaManager QuotaManager { get; }
		protected Random Random { get; }

		/// <summary>
		/// Application event to handle ticket requests.
		/// </summary>
		public event ContingentTicketEventHandler TicketEvent;
		public event AccessTokenEventHandler TokenEvent;

		/// <summary>
		/// A client process codes the contingent's messages too, with no consensus node in it: the
		/// consensus node's class constructor registers their serializer.
		/// </summary>
		static ContingentClientNode()
		{
			System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(NetworkConsensusNode).TypeHandle);
		}

		/// <summary>
		/// ctor.
		/// </summary>
		public ContingentClientNode(INetworkAdapter adapter, string contingent)
			: base(adapter, null)
		{
			this.ContingentName = contingent ?? throw new ArgumentNullException("contingent");
			this.Nodes = new ClientContingentMonitor();
			this.QuotaManager = new QuotaManager();
			this.Random = new Random();

			this._operations = new Dictionary<ConsensusKey, OperationEntry>();
			this._readywaiters = new WaitableEventQueue<WaitableEvent>();
			this._operationrequests = new Dictionary<DateTime, Operation>();

			// Every handler runs on the node's event queue, so callers reach node state only
			// through QueueEvent, as Start, Execute and Synchronize do.
			this.AddHandler<OperationBeginEvent>(ProcessOperationBegin);
			this.AddHandler<OperationCompleteEvent>(ProcessOperationComplete);
			this.AddHandler<ServiceLookupRestartEvent>((e) => ServiceLookupRequestBegin());
			this.AddHandler<SynchronizeEvent>(ProcessSynchronize);
			this.AddHandler<StartEvent>(ProcessStart);
		}
		protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(ConsensusClientEventsTraceFlag));
		public override bool ShowIO => ClassTrace.IsTraceEnabled(typeof(ConsensusClientIOTraceFlag));

		/// <summary>
		/// Throws an exception in event of failure.
		/// </summary>
		/// <param name="condition"></param>
		/// <param name="message"></param>
		private void Check(bool condition, string message = null)
		{
			// Without a message the default E4756-17 text is used, so a failed check still yields
			// a readable exception.
			if( !condition ) { throw new ApplicationException(message ?? $@"E4756-17: CUBE client CHECK failed."); }
		}


		/// <summary>
		/// Enter state address. Sequences initialization.
		/// </summary>
		/// <param name="snew"></param>
		protected override void OnEnterState(StatefulObject.StateBase snew)
		{
			base.OnEnterState(snew);

			// Entering Starting sends the first lookup; the replayed waiters see Ready, so start
			// events complete and operations actually begin.
			if( snew is Starting ) { this.ServiceLookupRequestBegin(); }
			else if( snew is Ready ) { this._readywaiters.Requeue(e => this.QueueEvent(e)); }
			else if( snew is Failed f ) { this._readywaiters.Complete(f.Error, null); }
		}


		private void ServiceLookupRequestBegin()
		{
			Send(CreateServiceLookupRequest(this.ContingentName, 1));
		}


		/// <summary>
		/// The task finishes once the node is Ready, or faults with the stored error if it Failed.
		/// </summary>
		public Task Start() => this.QueueEvent(new StartEvent()).Task;
		public Task<Operation> Execute(Operation operation)
		{
			// The task's result is the same operation object, preset in OperationBeginEvent, and
			// it completes only when the operation itself completes.
			return this.QueueEvent(new OperationBeginEvent(operation)).Task;
		}


		bool IOperationContext.IsProcessing => this.IsProcessing;


		/// <summary>
		/// Runs the action later on the node's event queue rather than on the caller's thread.
		/// </summary>
		void IOperationContext.Synchronize(Action action)
		{
			this.QueueEvent(new SynchronizeEvent(action));
		}

		NetworkAddress IOperationContext.SelectNode(params NetworkAddress[] addresses) => this.Nodes.NodeSelect(addresses);

		void IOperationContext.Send(Operation operation, Message message) => this.OperationMessageSend(operation, message);

		/// <summary>
		/// Only keyed operations are tracked; when the entry's Remove reports true the whole key is
		/// removed, and the trace fires once no keys remain.
		/// </summary>
		void IOperationContext.Done(Operation operation)
		{
			if( operation is ConsensusKeyOperation cko && cko.Key is { } k )
			{
				if( this.GetOperationEntry(k, false) is { } oe )
				{
					if( oe.Remove(operation) )
					{
						if( this._operations.Remove(k) )
						{
							if( this._operations.Count == 0 ) { this.Trace(false, $@"M4756-21: CUBE client all operations done."); }
						}
					}
				}
				else { this.Warning(true, $@"W4756-18: CUBE client OPERATION [{operation}] was not registered."); }
			}
		}

		public NetworkAddress[] ContingentNodes => this.Nodes.GetContingentNodes();

		protected override IEnumerable<Message> OnTransact(Message message)
		{
			// Collects every message produced while handling one input; the collected list is what
			// gets sent.
			using var ctx = new TransactContext(message);

			// The message is a master message...
			if( message is MasterMessage mm )
			{
				// Deliver the message to all operations using this key...
				if( this.GetOperationEntry(mm.Key, false) is OperationEntry oe )
				{
					// Each operation on the key gets the same master message, and their outputs
					// are merged into one list.
					foreach( var op in oe.Operations )
					{
						AddOperationOutput(ctx, op, op.Transact(mm));
					}
				}
			}
			// The message is a response...
			else if( message.IsResponse && this.LookupOperationByRequestTimestamp(message.RequestTimestamp) is Operation op )
			{
				// Remove the request tracking...
				this._operationrequests.Remove(message.RequestTimestamp);

				// Deliver the message to the operation...
				AddOperationOutput(ctx, op, op.Transact(message));
			}
			else if( message is ContingentMessage cm )
			{
				if( cm.IsResponse  && this._operationrequests.TryGetValue(cm.RequestTimestamp, out var op2) )
				{
					// Remove the request tracking...
					this._operationrequests.Remove(cm.RequestTimestamp);

					// Deliver the message to the operation...
					AddOperationOutput(ctx, op2, op2.Transact(message));
				}
				else { this.Warning(true, $@"W4070-04: message [{cm}] was not used."); }
			}
			else
			{
				// This client does not use this message...
				this.Warning(false, $@"W3963-04: client did not use message [{message}].");
				// Messages this client does not route still go to the base class, whose output is
				// kept.
				ctx.Output.AddRange(base.OnTransact(message));
			} // if


			// Return the messages that need to be sent...
			return ctx.Output;
		}
		/// <summary>
		/// Operation output is prepared (sender, recipient, timestamp, request tracking) and added
		/// only when its token is already available. A message whose token is pending is sent later
		/// by MessageTokenComplete. Output without an operation passes through unchanged.
		/// </summary>
		private void AddOperationOutput(TransactContext context, Operation operation, IEnumerable<Message> output)
		{
			if( operation != null )
			{
				foreach( var message in output )
				{
					var pm = this.OperationMessagePrepare(operation, message);
					if( this.OperationMessageProtect(operation, pm) )
					{
						context.Output.Add(pm);
					}
				}
			}
			else
			{
				context.Output.AddRange(output);
			}
		}
		protected class TransactContext : IDisposable
		{
			public Message Input { get; }
			public List<Message> Output { get; }

			public TransactContext(Message input)
			{
				this.Input = input;
				this.Output = new List<Message>();
			}
			public void Dispose()
			{
			}
		}

		protected override bool OnResponseReceived(Message message)
		{
			var result = false;

			// A service-resolver result is consumed here and is not passed to the base class.
			if( message is NetworkStatusMessage nsm && nsm.IsResponse && nsm.Contents.OfType<ServiceResolverElement>().FirstOrDefault() is ServiceResolverElement sem )
			{
				this.Trace(true, $@"M4776-17: CUBE client service resolver result [{sem.StatusCode}] with {sem.Endpoints?.Count} record(s):", sem.ToDebugString());

				// Track this data...
				this.ContingentRegister(sem.Endpoints);

				// Handled
				result = true;
			}
			else if( message is TransmissionStatusMessage tsm )
			{
				// The transmission status is only logged; result stays false, so the base class
				// also receives it.
				Log.Restraint("[{0,-30}] TODO: transmission-status ({1}, {2}): {3}", this, tsm.Sender, tsm.StatusCode, tsm.ReasonText);
			}


			// Pass the message to the base class.
			if( !result ) { result = base.OnResponseReceived(message); }


			// Return 'true' if the message was used...
			return result;
		}


		protected class Starting : StatefulObject.StateBase
		{
			/// <summary>
			/// Start of the lookup window; ContingentRegister fails the node once five seconds have
			/// passed since this time with no nodes found.
			/// </summary>
			public DateTime TimeEntered { get; }

			public Starting()
			{
				this.TimeEntered = DateTime.UtcNow;
			}
		}
		protected class Ready : StatefulObject.StateBase { }
		protected class Failed : StatefulObject.StateBase
		{
			public Exception Error { get; }
			public Failed(Exception error) { this.Error = error; }
		}

		protected class StartEvent : StatefulObject.WaitableEventTaskBase<int> { }
		private void ProcessStart(StartEvent e)
		{
			var ok = false;
			var error = default(Exception);
			try
			{
				// The first Start moves Initial to Starting, and entering that state sends the
				// lookup.
				if( this.State is StatefulObject.Initial ) { this.SetState(new Starting()); }

				// Only here can the event be held back; when Ready, ok and error both stay unset,
				// so the event completes below without an error.
				if( this.State is Starting ) { ok = this._readywaiters.Enqueue(e); }
				else if( this.State is Ready ) { /*NOP*/ }
				else if( this.State is Failed f ) { error = f.Error; }
				else { throw new InvalidOperationException($@"E4762-26: cannot start in state [{this.State}]."); }
			}
			catch( Exception ex ) { error = ex; }

			if( !ok ) { e.Complete(error); }
		}


		protected class ServiceLookupRestartEvent : StatefulObject.EventBase { }
		/// <summary>
		/// Records and binds each endpoint, treating a null list as empty. While Starting, any
		/// known node makes the node Ready. With none, it fails once the window has passed and
		/// otherwise schedules another lookup. For example, lookups that keep returning nothing
		/// move the node to Failed on the first empty reply after five seconds.
		/// </summary>
		private void ContingentRegister(List<ServiceEndpointDescriptor> endpoints)
		{
			foreach( var ep in endpoints ?? Enumerable.Empty<ServiceEndpointDescriptor>())
			{
				this.Nodes.GetNodeEntry(ep.ServiceAddress, true).WithEndpoint(ep);
				// The node is reached through the adapters its endpoint names, as a consensus node
				// binds the endpoints its lookup finds.
				this.Adapter.Bind(ep, BindAction.Bind);
			}

			if( this.State is Starting s)
			{
				if( 0 < this.Nodes.Count )
				{
					this.Trace(true, $@"M4776-20: CUBE contingent found {this.Nodes.Count} nodes.");
					this.SetState(new Ready());
				}
				else if( s.TimeEntered.AddSeconds(5) < DateTime.UtcNow )
				{
					var error = new ApplicationException($@"E4776-19: CUBE contingent services unavailable.");
					this.SetState(new Failed(error));
				}
				else
				{
					// The timer only queues an event, so the retry lookup is sent from the event
					// loop.
					Timers.SetTimeout("service-lookup-retry", 1, () => this.QueueEvent(new ServiceLookupRestartEvent()));
				}
			}
		}


		/// <summary>
		/// Result is preset to the operation so that completing without an error hands the caller
		/// back the same operation.
		/// </summary>
		protected class OperationBeginEvent : StatefulObject.WaitableEventTaskBase<Operation>
		{
			public Operation Operation { get; }
			public OperationBeginEvent(Operation operation)
			{
				this.Operation = operation;
				this.Result = operation;
			}
		}
		protected class OperationCompleteEvent : StatefulObject.EventBase
		{
			public OperationBeginEvent E { get; }
			public OperationCompleteEvent(OperationBeginEvent e) { this.E = e; }
		}
		/// <summary>
		/// Yields null when no request with that timestamp is outstanding.
		/// </summary>
		private Operation LookupOperationByRequestTimestamp(DateTime qts)
		{
			this._operationrequests.TryGetValue(qts, out var result);
			return result;
		}
		/// <summary>
		/// Unlike ProcessStart, the Failed state is not accepted here: it throws, and the caller's
		/// task completes with that exception.
		/// </summary>
		private void ProcessOperationBegin(OperationBeginEvent e)
		{
			var ok = false;
			var error = default(Exception);
			try
			{
				if( this.State is StatefulObject.Initial ) { this.SetState(new Starting()); }

				if( this.State is Starting )
				{
					this._readywaiters.Enqueue(e);
					ok = true;
				}
				else if( this.State is Ready )
				{
					this.OperationStart(e);
					ok = true;
				}
				else { throw new InvalidOperationException($@"E4068-18: operation cannot start in state [{this.State}]."); }
			}
			catch( Exception ex )
			{
				this.Warning(true, $@"E4068-19: CUBE client [{e.Operation}] failed to start [{ex.GetType().Name}]: {ex.Message}", ex);
				error = ex;
			}

			if( !ok ) { e.Complete(error); }
		}
		private void ProcessOperationComplete(OperationCompleteEvent e)
		{
			// The caller's task is completed through DeferredCompletionWorker rather than inside
			// this handler, using the operation's Error.
			DeferredCompletionWorker.Instance.QueueWork(() => e.E.Complete(e.E.Operation.Error));
		}


		protected class SynchronizeEvent : StatefulObject.EventBase
		{
			public Action Action { get; }
			public SynchronizeEvent(Action action) { this.Action = action; }
		}
		private void ProcessSynchronize(SynchronizeEvent e)
		{
			e.Action();
		}
	}
}

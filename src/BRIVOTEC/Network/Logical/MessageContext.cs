/*
 * Carries one message through processing as a state machine that a caller drives by calling Run
 * repeatedly and acting on the returned MPAction. The path runs Initial, Register, Routing,
 * Dispatch, optionally Translate, then Convey, which sends the message to a local node or to a
 * remote route. Waits for a recipient, a route or the rest of a relay body are signalled through
 * actions and resumed by AssignRecipient or SetMessageReady. SetFailed and SetCompleted end the
 * run, and Dispose records the final state in the performance event.
 */
using System;
using System.Threading;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Logical.Processing;
using BRIVOTEC.Network.Logical.Serialization;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Security;
using Common.Statistics;
using Common;

namespace BRIVOTEC.Network.Logical
{
	internal class MessageContext : IDisposable
	{
		public MessageContext(Message message, object source)
		{
			Message = message;
			Source = source;
			Timestamp = TimestampFactory.GetNextTimestamp();
			Performance = new PerformanceEvent("CUBE.Network.Message.Context");
			// Interlocked gives each context a distinct sequence number across threads, starting
			// at 1; it only labels traces and ToString.
			_id = Interlocked.Increment(ref _seed);
		}

		// - Public

		public Exception?							Error { get; private set; }
		public MPState								FailedInState { get; private set; }
		public Message								Message { get; set;	}
		public INetworkNode?						Node { get; private set; }
		public NetworkAddress?						Origin => (Source as IConnector)?.RemoteAddress;
		public PerformanceEvent						Performance { get; }
		public ILogicalDestination?					Recipient { get; private set; }
		public NetworkAddress?						RecipientAddress => Message.Recipient;
		public ILogicalRoute?						Route { get; private set; }
		/// <summary>
		/// Waiting for a route is shorter while still registering (0.5) than afterwards (3).
		/// </summary>
		public double								RouteWaitTimeout => (State == MPState.Register ? 0.5 : 3);
		public ILogicalDestination?					Sender { get; private set; }
		public object								Source { get; }
		public MPState								State => _state;
		public DateTime								Timestamp { get; }

		/// <summary>
		/// Example output: MP:0007:Q:&lt;message&gt;:Routing, with the id padded to four digits.
		/// </summary>
		public override string ToString() => "MP:" + _id.ToString("D4") + ":" + (Message.IsRequest ? "Q" : "R") + ":" + Message?.ToString() + ":" + State.ToString();

		// - Implementation

		private void Trace(bool condition, string message)
		{
			Trace(condition, Common.LogSeverity.debug, message);
		}

		private void Trace(bool condition, LogSeverity severity, string message)
		{
			if (condition) Log.Create(severity).WithHeader("[{0,-30}] {1}", "MessageContext(" + _id + ")", message).Submit();
		}

		private void SetState(MPState snew, string? tag = null)
		{
			if (_state != snew)
			{
				_state = snew;
			}
		}

		// - IDispoable

		public void Dispose()
		{
			// The final state becomes part of the event key, e.g.
			// CUBE.Network.Message.Context.Completed.
			Performance.AddEventKey("CUBE.Network.Message.Context." + State.ToString());
			Performance.Dispose();
			GC.SuppressFinalize(this);
		}

		public MPAction Run()
		{
			MPAction result = MPAction.Discard;
			// States without a case here, such as Execute, Deliver, Connector, WaitMessage and
			// Failed, yield Discard.
			switch (State)
			{
				case MPState.Initial:
					{
						SetState(MPState.Register);
						result = MPAction.Register;
						break;
					}
				case MPState.Register:
					{
						// The step from Register to Routing happens on the next Run after
						// registration, so AssignRecipient or SetRecipientPending must be called
						// in between.
						SetState(MPState.Routing, "@Run");
						result = MPAction.Continue;
						break;
					}
				case MPState.RecipientWait:
					{
						// Stays in RecipientWait until AssignRecipient moves the context to
						// Routing.
						result = MPAction.RecipientWait;
						break;
					}
				case MPState.Routing:			result = Routing(); break;
				case MPState.Dispatch:			result = Dispatch(); break;
				case MPState.Translate:		result = Translate(); break;
				case MPState.Convey:		result = Convey(); break;
				case MPState.Completed:		result = MPAction.Close; break;
			}
			return result;
		}

		public void AssignConnector(IConnector connector)
		{
			// Only legal once Convey has chosen a remote route.
			if (State == MPState.Deliver)
			{
				SetState(MPState.Connector);
			}
			else
			{
				throw new InvalidOperationException();
			}
		}

		public void AssignSender(ILogicalDestination sender)
		{
			Sender = sender;
		}

		public void AssignRecipient(ILogicalDestination? recipient)
		{
			// In Register the state is left for Run to advance; in RecipientWait, assigning the
			// recipient resumes routing directly. Any other state throws.
			switch (State)
			{
				case MPState.Register:
					{
						Recipient = recipient;
						break;
					}
				case MPState.RecipientWait:
					{
						Recipient = recipient;
						SetState(MPState.Routing, "@AssignRecipient");
						break;
					}
				default:
					{
						throw new InvalidOperationException();
					}
			}
		}

		public void SetRecipientPending()
		{
			if (State == MPState.Register)
			{
				SetState(MPState.RecipientWait);
			}
			else
			{
				throw new InvalidOperationException();
			}
		}

		public void SetFailed(Exception error)
		{
			// The first failure wins: later calls keep the original error and FailedInState.
			if (State != MPState.Failed)
			{
				Error = error;
				FailedInState = State;
				SetState(MPState.Failed);
			}
		}

		public void SetCompleted()
		{
			// A failed context is never turned into a completed one.
			if (State != MPState.Failed)
			{
				SetState(MPState.Completed);
			}
		}

		public void SetMessageReady()
		{
			// Only a relay message parked in WaitMessage by Dispatch may resume, and only while
			// its route still declines to relay it.
			if (State == MPState.WaitMessage && Message is RelayMessage message && !GetWantRelay(message))
			{
				SetState(MPState.Translate);
			}
			else
			{
				throw new InvalidOperationException("E4045-06: unable to set message ready.");
			}
		}

		private MPAction Routing()
		{
			MPAction result;
			ILogicalRoute? route;
			// Recipient must be assigned before Routing runs; Run keeps returning RouteWait, and
			// the state stays Routing, until the recipient has a best route.
			route = Recipient!.BestRoute;
			if (route != null)
			{
				Route = route;
				SetState(MPState.Dispatch);
				result = MPAction.Continue;
			}
			else
			{
				Trace(true, LogSeverity.warning, "W5097-09: @Routing wait for " + Recipient.DestinationAddress + " [" + (Recipient?.ToString()) + "] ...");
				result = MPAction.RouteWait;
			}
			return result;
		}

		private MPAction Dispatch()
		{
			MPAction result;
			if (Message is RelayMessage relay)
			{
				// A typed relay message that the route does not want relayed is turned into its
				// concrete message first, and an incomplete body waits for more data. All other
				// messages go straight to Convey.
				if (GetWantRelay(relay) == false && relay.IsTyped)
				{
					if (relay.IsBodyComplete)
					{
						SetState(MPState.Translate);
						result = MPAction.Continue;
					}
					else
					{
						SetState(MPState.WaitMessage);
						result = MPAction.MessageWait;
					}
				}
				else
				{
					SetState(MPState.Convey);
					result = MPAction.Continue;
				}
			}
			else
			{
				SetState(MPState.Convey);
				result = MPAction.Continue;
			}
			return result;
		}

		private MPAction Translate()
		{
			if (Message is RelayMessage relay)
			{
				// A non-writable body is treated as complete; a TypeID of 0 leaves the relay
				// message as it is.
				if (relay.Body.CanWrite == false)
				{
					if (relay.Type.TypeID != 0)
					{
						Message = MessageSerialization.DeserializeMessage(relay);
					}
				}
				else
				{
					throw new InvalidOperationException("E4036-12: expected complete message.");
				}
			}
			SetState(MPState.Convey);
			return MPAction.Continue;
		}

		private MPAction Convey()
		{
			MPAction result;
			// Local routes hand the message to their node for execution; any other route goes to
			// Deliver, where a connector is assigned.
			if (Route is ILocalRoute lroute)
			{
				Node = lroute.Node;
				SetState(MPState.Execute);
				result = MPAction.MessageToNode;
			}
			else
			{
				SetState(MPState.Deliver);
				result = MPAction.MessageToRoute;
			}
			return result;
		}

		public bool GetWantRelay(Message message)
		{
			// With no route, or with a route that lacks ILogicalRouteOptions, messages are relayed
			// as they are.
			return ((Route as ILogicalRouteOptions)?.WantRelay(message) ?? true);
		}

		// Data

		private MPState		_state;

		private static int	_seed = 0;
		private int			_id;
	}
}

using System;

using Common;

using BRIVOTEC.Consensus.Client.Events;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Security;

namespace BRIVOTEC.Consensus.Client
{
	public partial class ContingentClientNode
	{
		private void OperationStart(OperationBeginEvent e)
		{
			var operation = e.Operation;
			// Assert: The operation was not registered.
			this.Check(operation.Context == null || this == operation.Context);
			operation.Context = this;


			// Request a ticket for the operation (if required)...
			if( operation.IsTicketRequired )
			{
				this.Trace(false, $@"M4762-27: CUBE client [{operation}] get ticket ...");
				// When the ticket is pending, the callback later requeues the same begin event,
				// and OperationStart runs again from the top.
				if( !this.OperationTryGetTicket(e) ) { return /*deferred*/; }
			}

			// Begin operation processing...
			this.Trace(false, $@"M4076-01: CUBE client [{operation}] start ...");

			// The operation is a mastered operations...
			if( operation is MasteredOperation mo )
			{
				// Registered before the initial messages go out, so master messages arriving right
				// away find the operation.
				this.GetOperationEntry(mo.Key, true).Add(operation); // Assume success.
			}

			// Queue the completion event when the operation completes...
			operation.Completed += (sender, args) => this.QueueEvent(new OperationCompleteEvent(e));

			// Send the initial messages of the operation...
			foreach( var message in operation.Transact() )
			{
				this.OperationMessageSend(operation, message);
			}
		}
		private bool OperationTryGetTicket(OperationBeginEvent trigger)
		{
			var result = false;

			// Access the operation being started...
			var operation = trigger.Operation;

			if( this.TicketEvent != null )
			{
				var e = new ContingentTicketEventArgs
				{
					ContingentName = this.ContingentName,
					Security = operation.Security,
					CompletionCallback = (t, r) => this.OperationTicketCompletion(trigger, t, r),
				};
				this.TicketEvent.Invoke(this, e);

				if( e.Ticket != null )
				{
					operation.Ticket = e.Ticket;
					result = true;
				}
				else if( e.IsPending ) { result = false; }
				else { throw new ApplicationException($@"E4762-29: access-ticket unavailable."); }
			}
			else { throw new NotSupportedException($@"E4762-28: access-ticket handler unavailable."); }

			return result;
		}
		private void OperationTicketCompletion(OperationBeginEvent trigger, IContingentAccessTicket ticket, Exception exception)
		{
			if( exception != null || ticket == null )
			{
				// A ticket failure must come before the operation ever sent anything.
				this.Check(!trigger.Operation.WasStarted);
				trigger.Operation.SetFailed(exception ?? new ApplicationException($@"E4762-30: ticket not received."));
				this.QueueEvent(new OperationCompleteEvent(trigger));
			}
			else if( ticket != null )
			{
				trigger.Operation.Ticket = ticket;
				// Requeuing the original begin event resumes the start with the ticket now set,
				// and it then passes the ticket check.
				this.QueueEvent(trigger);
			}
		}
		private Message OperationMessagePrepare(Operation operation, Message message)
		{
			// If the message addressing is not set, set it with the defaults...
			if( message.Sender == null ) { message.Sender = this.Address; }
			// An unaddressed message goes to a node chosen by the monitor.
			if( message.Recipient == null ) { message.Recipient = this.Nodes.NodeSelect(); }


			// If the timestamp has not been set, set it...
			if( default(DateTime) == message.Timestamp ) { message.Timestamp = TimestampFactory.GetNextTimestamp(); }


			// If this is a request message...
			if( message.IsRequest ) { this._operationrequests.Add(message.Timestamp, operation); }


			// Return the prepared message...
			return message;
		}
		private bool OperationMessageProtect(Operation operation, Message message)
		{
			// Assert: the reasoning below reflects the appropriate authentication-data use as defined by the messages CIL; that is to say,
			//  the messages CIL defines the use of authentication-data as OTHER than global ticket related authentication.
			this.Check(message.AuthenticationData == null);
			var result = false;

			// All operations have a security context...
			if( operation.Ticket != null )
			{
				// The token...
				if( this.TokenEvent != null )
				{
					var atea = new AccessTokenEventArgs(operation.Security, operation.Ticket, message.Recipient)
					{
						CompletionCallback = (t, r) => this.MessageTokenComplete(operation, message, t, r),
					};
					this.TokenEvent.Invoke(this, atea);
					// A pending token returns false; MessageTokenComplete sets the token and sends
					// the message later.
					if( atea.IsPending ) { result = false; }
					else if( atea.Token is { } td ) { message.AuthenticationData = td; result = true; }
					else { throw new ApplicationException($@"E4764-10: access-token was not received."); }
				}
				else { throw new ApplicationException($@"E4764-09: token event not supported."); }
			}
			else { result = true; }
			return result;
		}
		private void MessageTokenComplete(Operation operation, Message message, byte[] token, Exception error)
		{
			// The deferred message was already prepared and tracked, so it goes straight to Send.
			if( error == null ) { message.AuthenticationData = token; this.Send(message); }
			else
			{
				error = error.PruneToSignificant();
				this.Warning(true, $@"W4764-11: CUBE client token acquisition failed: {error.Message}", error);
				operation.SetFailed(error);
			} // if
		}
		private void OperationMessageSend(Operation operation, Message message)
		{
			// Prepare the message...
			this.OperationMessagePrepare(operation, message);

			// If there is no authentication data (other than the ticket) and the operation has a ticket...
			if( message.AuthenticationData == null && operation.Ticket != null )
			{
				// The message stays in request tracking while its token is pending and is sent
				// from the token callback.
				if( !this.OperationMessageProtect(operation, message) ) { return; /*deferred*/ }
			}


			// Send the message...
			this.Send(message);
		}
	}
}

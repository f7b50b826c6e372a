/*
 * Runs a client authentication exchange that drives a pluggable authentication protocol over relay
 * messages. When the operation leaves its initial state, it picks a target node, asks the protocol
 * for an opening payload and sends it. Each relayed response that arrives in the Working state is
 * handled on a background task: the peer's payload goes to the protocol, and the protocol's next
 * payload goes back to that response's sender. The protocol and client certificate are built
 * lazily on first use, so ProtocolID, TicketExisting and Destination must be set before the
 * transaction starts. A null payload from the protocol ends the exchange, which succeeds only if
 * Register has recorded a ticket.
 */
using System;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;

using Common;
using Common.Diagnostics;

using BRIVOTEC.Diagnostics;

using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Logical.Data;

using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.P4759;
using BRIVOTEC.Security.Abstract;

using BRIVOTEC.Consensus;
using BRIVOTEC.Consensus.Client;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Client.Operations.Abstract;

namespace BRIVOTEC.Consensus.Client.Operations;

public class AuthOperation
	: Operation, IAuthenticationProtocolHost, ICertificateKeyMap
{
	/// <summary>
	/// One message type shared by the opening request and every follow-up reply this class sends.
	/// </summary>
	private static readonly MessageType MT = new MessageType((ushort)MessageKind.AuthenticationMessage);
	/// <summary>
	/// Sent when the protocol yields no opening payload, so a frame never carries null data.
	/// </summary>
	protected static readonly byte[] NoData = new byte[0];

	/// <summary>
	/// Deferred so the protocol is built from ProtocolID, the certificate and TicketExisting only
	/// at first use, after the caller has set them.
	/// </summary>
	private readonly System.Lazy<IAuthenticationProtocol> _protocol;
	private readonly System.Lazy<X509Certificate2> _certificate;



	protected X509CertificateKeyMap CertMap
	{
		get;
	}



	private X509Certificate2 ClientCertificate
		=> _certificate.Value;



	private RelayMessage CurrentMessage
	{
		get; set;
	}



	public NetworkAddress Destination
	{
		get; set;
	}



	/// <summary>
	/// False lets this operation run without an access ticket, since this operation is where a
	/// ticket is received through Register.
	/// </summary>
	public override bool IsTicketRequired
		=> false;



	private IAuthenticationProtocol Protocol
		=> _protocol.Value;



	public int ProtocolID
	{
		get; set;
	}



	protected NetworkAddress Target
	{
		get; private set;
	}



	public IContingentAccessTicket TicketExisting
	{
		get; set;
	}



	public IContingentAccessTicket TicketReceived
	{
		get; private set;
	}



	public AccessTokenInfo TokenReceived
	{
		get; private set;
	}



	/// <summary>
	/// Only the security context is checked here; the protocol and certificate are not resolved
	/// until SendCommitment first reads Protocol.
	/// </summary>
	public AuthOperation(IClientSecurityContext security)
	{
		Security = security ?? throw new ArgumentNullException();
		_protocol = new Lazy<IAuthenticationProtocol>(ValidateProtocol);
		_certificate = new Lazy<X509Certificate2>(ValidateCertificate);
		CertMap = new X509CertificateKeyMap();
	}



	protected bool ShowIO
			=> ClassTrace.IsTraceEnabled(typeof(P4759IOTraceFlag));



	/// <summary>
	/// A failed condition throws ApplicationException with the given message or a generic one; on
	/// the receive task this surfaces through CheckTask.
	/// </summary>
	private void Check(bool condition, string message = null)
	{
		if(!condition)
		{
			throw new ApplicationException(
				message ?? "E4760-03: CUBE operation AUTH failed CHECK.");
		}
	}



	/// <summary>
	/// Continuation for each receive task: a faulted task is logged and marks the operation failed,
	/// while a task that completed normally leaves the state as is.
	/// </summary>
	private void CheckTask(Task t)
	{
		var exception = t.Exception;

		if(exception != null)
		{
			Warning(ShowVerbose,
				"W4760-02: CUBE operation AUTH task failed:",
				exception);

			SetFailed(exception);
		}
	}



	/// <summary>
	/// Only ProtocolID 0 is recognised; any other value throws NotSupportedException at the first
	/// Protocol access, which happens in SendCommitment. Reading ClientCertificate here also
	/// resolves the certificate lazy.
	/// </summary>
	private IAuthenticationProtocol ValidateProtocol()
	{
		switch(ProtocolID)
		{
			case 0:
				return new P4759AuthClient(this, ClientCertificate, TicketExisting);

			default:
				break;
		}

		throw new NotSupportedException("E4760-06: CUBE operation AUTH protocol"
			+ ProtocolID + " was not supported.");
	}



	private X509Certificate2 ValidateCertificate()
	{
		var certificate = Security.GetCertificate();
		// Inserting the client's own certificate lets the protocol find it by key id through
		// ICertificateKeyMap.Lookup.
		CertMap.Insert(certificate);

		return certificate;
	}



	#region ICertificateKeyMap Implementation
	X509Certificate2 ICertificateKeyMap.Lookup(string keyid)
		=> CertMap.Lookup(keyid);



	bool ICertificateKeyMap.Insert(X509Certificate2 cert)
		=> CertMap.Insert(cert);
	#endregion ICertificateKeyMap Implementation



	#region IAuthenticationHost Implementation
	AccessTokenInfo IAuthenticationProtocolHost.Register(
		IContingentAccessTicket ticket, AccessTokenInfo token, int options)
	{
		// A null ticket means the protocol reuses the existing one, which must then be set. A new
		// ticket must be valid and carry a client certificate. A token is required in either case,
		// and any failed Check throws back into the protocol's call.
		if(ticket == null)
		{
			Check(TicketExisting != null);
			TicketReceived = TicketExisting;
		}
		else
		{
			Check(ticket.IsValid);
			Check(ticket.ClientCertificate != null);
			TicketReceived = ticket;
		}
		
		Check(token != null);
		TokenReceived = token;
		
		return null;
	}



	bool IAuthenticationProtocolHost.Validate(X509Certificate2 cert, string purpose)
	{
		Warning(false, "W4763-06: TODO: validate certificate "
				+ cert.Subject.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " for purpose " + purpose + ".");
		return true;
	}
	#endregion IAuthenticationHost Implementation



	protected override void OnTransactBefore()
	{
		base.OnTransactBefore();
		// Only the first pass from Initial sends the opening request; the move to Working lets
		// OnTransact accept responses.
		if(State is Operation.Initial)
		{
			SendCommitment();
			SetState(new Working());
		}
	}



	protected override void OnTransact(Message message)
	{
		var handled = false; 

		// Other messages, including responses that arrive outside Working, fall through to the
		// base handler. The response is processed off the calling thread, so this returns before
		// handling is done, and errors reach CheckTask.
		if(message is RelayMessage relay && relay.IsResponse && State is Working)
		{
			Task.Factory
				.StartNew(() => ReceiveMessage(relay))
				.ContinueWith(CheckTask);

			handled = true;
		}

		if(!handled)
		{
			base.OnTransact(message);
		}
	}



	private void SendAuthRequest(NetworkAddress target, byte[] data = null)
	{
		var message = new RelayMessage();
		message.Type = AuthOperation.MT;
		message.Recipient = target;

		// Serialization runs on a task, but Wait blocks until the body is written and flushed, so
		// Send never sees a partial body.
		Task.Factory.StartNew(() =>
		{
			var frame = new AuthenticationFrame();
			frame.ProtocolID = ProtocolID;
			frame.ProtocolData = data ?? NoData;

			Trace(ShowIO, "M4760-01: CUBE operation AUTH <---- in state [" + State + "]",
				frame.ToDebugString(), HexDump.Convert(frame.ProtocolData));

			AuthenticationSerializer.Serialize(frame, message.Body);
			message.Body.Flush();
		}).Wait();

		Send(message);
	}



	private void SendCommitment()
	{
		// Transact(null) asks the protocol for its opening payload before any response exists.
		Target = Context.SelectNode(Destination);
		var authdata = Protocol.Transact(null);
		SendAuthRequest(Target, authdata);
	}



	private void ReceiveMessage(RelayMessage relay)
	{
		RelayMessage responsemessage = null;
		var authresponse = AuthenticationSerializer.Deserialize(relay.Body);
		Trace(ShowIO, "M4760-01: CUBE operation AUTH ----> in state [" + State + "]",
			authresponse.ToDebugString(), HexDump.Convert(authresponse?.ProtocolData));

		Check(authresponse.ProtocolID == ProtocolID, 
			"E4760-04: CUBE operation AUTH protocol mismatch.");

		// The value 2 in Disposition marks an error reported by the peer; throwing here stops the
		// exchange before the protocol sees the payload.
		if((authresponse.Disposition & 2) != 0)
		{
			throw new ApplicationException(
				authresponse.ErrorMessage ??
				"E4760-11: CUBE authentication error.");
		}

		var authrequest = new AuthenticationFrame();
		authrequest.ProtocolID = authresponse.ProtocolID;

		var complete = false;
		try
		{
			// Holds the relay only while the protocol runs; the finally block clears it whether
			// Transact returns or throws.
			CurrentMessage = relay;

			var nextauthreq = Protocol.Transact(authresponse.ProtocolData);
			
			// Non-null means another round is needed; null means the protocol has finished.
			if(nextauthreq != null)
			{
				authrequest.ProtocolData = nextauthreq;
			}
			else
			{
				complete = true;
			}
		}
		catch (Exception exception)
		{
			// The pruned exception is used only for the log text; throw rethrows the original
			// exception.
			exception = exception.PruneToSignificant();

			Warning(true,
				"W4760-16: CUBE operation AUTH challenge error: " + exception.Message,
				exception);

			throw;
		}
		finally
		{
			CurrentMessage = null;
		}

		if(!complete)
		{
			responsemessage = new RelayMessage();
			// The reply goes to whoever sent the response, which need not be Target.
			responsemessage.Recipient = relay.Sender;
			responsemessage.Type = AuthOperation.MT;

			Trace(ShowIO, "M4760-01: CUBE operation AUTH <---- in state [" + State + "]",
				authrequest.ToDebugString());

			AuthenticationSerializer.Serialize(authrequest, responsemessage.Body);
			responsemessage.Body.Flush();
			Send(responsemessage);
		}
		else
		{
			// Completion requires a ticket registered by the protocol; otherwise Check throws and
			// CheckTask marks the operation failed.
			Check(TicketReceived != null);
			SetState(new Succeeded());
		}
	}



	/// <summary>
	/// Marks an exchange in progress; only responses received in this state are processed.
	/// </summary>
	private class Working
		: StateBase
	{
		public Working()
		{}
	}
}

/*
 * Runs an SMTP session as an event-driven state machine. It reads the 220 greeting, sends EHLO,
 * switches to TLS with STARTTLS when the server offers it and then repeats EHLO, and can log in
 * with AUTH PLAIN before reaching Ready. Connect and Submit queue waitable events and wait on
 * them. The connect waiter is completed on entering Ready. A submit waiter is completed when the
 * machine leaves the Submission, Transmission and Conclusion states, with any error recorded along
 * the way. Each server reply arrives as a ResponseReceivedEvent and is routed by the current
 * state. Message bytes are dot-escaped before they are sent.
 */
using Common;
using Serialization.MIME;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;


namespace Communication.Client.SMTP {
  using Implementation;

  public class SmtpClient : SmtpClient0Z {
    public override string HostName { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public string LocalHostName { get; set; }

    public bool AllowUnsecure { get; set; }
    public bool AuthenticationRequired { get; set; }

    /// <summary>
    /// Checks only UserName, whereas the login step itself requires both UserName and Password.
    /// </summary>
    public override bool IsCredentialAvailable => UserName != null;

    /// <summary>
    /// Registers one handler for each event type this class reacts to; the other events are handled
    /// by the base chain.
    /// </summary>
    public SmtpClient() {
      LocalHostName = "localhost";
      AddHandler<ConnectionReadyEvent>(ProcessConnectionReady);
      AddHandler<ReceiveEvent>(ProcessReceive);
      AddHandler<ResponseReceivedEvent>(ProcessResponseReceived);
      AddHandler<SecurityEnabledEvent>(ProcessSecurityEnabled);
      AddHandler<SubmitMessageEvent>(ProcessSubmitMessage);
      AddHandler<InitiateAuthenticationEvent>(ProcessInitiateAuthentication);
      AddHandler<SentEvent>(ProcessSent);
    }

    public void Connect() {
      // Queues the connect event and waits on it; OnStateChanged completes it with no error once
      // the session reaches Ready.
      QueueEvent(new ConnectEvent()).WaitAndValidate();
    }

    public void Submit(System.IO.Stream mimecontent, SmtpMessageParameters parameters) {
      parameters = ValidateMessageParameters(parameters);
      // A successful hand-off into Submission leaves the event open until the transaction ends;
      // otherwise ProcessSubmitMessage completes it at once with the error.
      QueueEvent(new SubmitMessageEvent(mimecontent, parameters)).WaitAndValidate();
    }

    protected override void CheckServerCertificate(object argument) {
      var certificate = (X509Certificate)argument;
      // A TLS peer that sends no certificate is rejected outright with AuthenticationException.
      if (certificate == null) {
        throw new AuthenticationException("SMTP server [" + HostName + "] presented no certificate.");
      }
      using (var chain = new X509Chain()) {
        // Builds the chain with the default X509Chain policy; on failure every chain status text,
        // trimmed, is joined with commas into the exception message.
        if (!chain.Build(new X509Certificate2(certificate))) {
          throw new AuthenticationException("SMTP server certificate for [" + HostName + "] is not valid: " + string.Join(", ", chain.ChainStatus.Select(s => s.StatusInformation.Trim())));
        }
      }
    }

    protected override void OnStateChanged(StateBase sold, StateBase snew) {
      // Leaving Ready for Closing sends QUIT and skips the base handler. Any reply received while
      // in Closing then triggers Disconnect in ProcessResponseReceived.
      if (sold is Ready && snew is Closing) {
        SendCommand("QUIT");
      }
      else {
        // Moving between two active states, for example from Submission to Transmission, keeps the
        // waiter open. Only leaving them, to Ready or to TerminatingAbnormally, completes it with
        // the recorded error, or with null after a successful final 250.
        if (sold is ActiveStateBase && !(snew is ActiveStateBase)) {
          var bea = (ActiveStateBase)sold;
          bea.E.Complete(bea.Error);
        }


        base.OnStateChanged(sold, snew);
        if (snew is ReadPrompt) {
          ReadBegin();
        }
        else if (snew is InquiryCapabilities) {
          // ehlo
          Capabilities.Clear();
          // Capabilities are cleared first so that the second EHLO after STARTTLS replaces the
          // list instead of adding to it.
          SendCommand("EHLO " + LocalHostName);
        }
        else if (snew is EnableSecurity) {
          // starttls
          SendCommand("STARTTLS");
        }
        else if (snew is AuthenticateUser) {
          SendCommand("AUTH PLAIN");
        }
        else if (snew is AuthenticatePassword) {
          // Sent as the reply to the server's 334 challenge that followed AUTH PLAIN.
          SendCommand(ConstructPlainAuthentication());
          // submit credentials in response to 334
        }
        else if (snew is Ready) {
          // Releases the caller blocked in Connect. Reaching Ready again after a message was sent
          // runs this step again.
          CompleteConnectWaiter(null);
        }
        else if (snew is Submission ss) {
          ContinueSubmission(ss);
        }
        else if (snew is Transmission ts) {
          StartTransmission(ts);
        }
      }
    }

    protected override void ProcessInitiateAuthentication(InitiateAuthenticationEvent e) {
      if (ValidateCredentialsPresented()) {
        // AUTH PLAIN is the only login method used. If the capability list lacks "AUTH-PLAIN", the
        // client warns and goes to Ready without logging in, even when AuthenticationRequired is
        // set.
        if (Capabilities.Contains("AUTH-PLAIN")) {
          SetState(new AuthenticateUser());
        }
        else {
          Warning("W2251-36: SMTP client, server does not support any shared authentication method, skip authentication; supported methods (" + Capabilities.Where(c => c.StartsWith("AUTH-", StringComparison.InvariantCultureIgnoreCase)).ToSeparatorList() + ")");
          SetState(new Ready());
        }
      }
      else if (AuthenticationRequired) {
        // Reached only when UserName or Password is null and a login is required.
        TriggerError("E2581-13: SMTP client was missing credentials.");
      }
      else {
        SetState(new Ready());
      }
    }

    protected override void ProcessSubmitMessage(SubmitMessageEvent e) {
      Exception exception = null;
      bool opensubmit = false;
      try {
        if (State is Ready) {
          SetState(new Submission(e));
          opensubmit = true;
        }
        else {
          throw new InvalidOperationException("E2209-04: SMTP client unable to send message in state [" + State + "].");
        }
      }
      catch (Exception ex) {
        exception = ex;
      }
      // When the state did change to Submission, the event is completed later through
      // OnStateChanged, so it must not be completed here.
      if (!opensubmit) {
        e.Complete(exception);
      }
    }

    private void ProcessSecurityEnabled(SecurityEnabledEvent e) {
      if (State is EnableSecurity) {

        // capabilities may reveal different options therefore we need to
        // probe them again
        SetState(new InquiryCapabilities());
      }
      else {
        ReportUnhandledEvent(e);
      }
    }

    private void ProcessResponseReceived(ResponseReceivedEvent e) {
      if (State is ReadPrompt) {
        if (e.Status == 220) {
          // continue capabilities
          SetState(new InquiryCapabilities());
        }
        else {
          TriggerError("E2658-13: SMTP client initial status " + e.Status + ", expected 220:\n" + ResponseText);
        }
      }
      else if (State is InquiryCapabilities) {
        // A 220 received while waiting for the EHLO reply is ignored, and the client keeps waiting
        // for the 250.
        if (e.Status == 220) {
          // SOME SERVERS may want me to wait ...
        }
        else if (e.Status == 250) {
          // Plain connection with STARTTLS offered: upgrade. Not offered and AllowUnsecure is
          // false: fail. Otherwise continue unencrypted.
          if (!IsSecure) {
            // not secure connection, ask about or enable security
            if (Capabilities.Contains("STARTTLS")) {
              SetState(new EnableSecurity());
              // starttls
            }
            else if (!AllowUnsecure) {
              TriggerError("E2658-11: SMTP server does not support STARTTLS, according to EHLO response.");
            }
            else {
              // try authenticate
              QueueEvent(new InitiateAuthenticationEvent());
            }
          }
          else {
            // try authenticate
            QueueEvent(new InitiateAuthenticationEvent());
          }
        }
        else {
          TriggerError("E2658-12: SMTP server response to EHLO status " + e.Status + ", expected 250.");
        }
      }
      else if (State is EnableSecurity) {
        // read 220 to force successful starttls
        if (e.Status == 220) {
          // The server's 220 reply to STARTTLS is the signal to begin the TLS handshake.
          QueueEvent(new SwitchToSecureEvent());
        }
        else {
          TriggerError("E2765-12: SMTP response STARTTLS status " + e.Status + ", expected 220.");
        }
      }
      else if (State is Authentication) {
        try {
          OnAuthenticationResponse(e);
        }
        catch (Exception ex) {
          TriggerError(ex);
        }
      }
      else if (State is Submission) {
        var ss = (Submission)State;
        // Each 250 moves the envelope one step forward (MAIL FROM, then each RCPT TO, then DATA);
        // 354 is the go-ahead to send the message body.
        if (e.Status == 250) {
          ContinueSubmission(ss);
        }
        else if (e.Status == 354) {
          SetState(new Transmission(ss));
        }
        else {
          TriggerError(new SmtpClientServerStatusException(e.Status, e.Remainder));
        }
      }
      else if (State is Conclusion) {
        if (e.Status == 250) {
          SetState(new Ready());
        }
        else {
          TriggerError(new SmtpClientServerStatusException(e.Status, e.Remainder));
        }
      }
      else if (State is Closing) {
        // Whatever the server replies to QUIT, the connection is then closed.
        Disconnect();
      }
      else {
        ReportUnhandledEvent(e);
      }
    }

    private void ProcessConnectionReady(ConnectionReadyEvent e) {
      if (State is Connected) {
        SetState(new ReadPrompt());
      }
      else {
        ReportUnhandledEvent(e);
      }
    }

    private void ProcessSent(SentEvent e) {
      if (State is Transmission) {
        StartTransmission((Transmission)State);
      }
      else {
        ReportUnhandledEvent(e);
      }
    }

    protected override void ProcessError(ErrorEvent e) {
      if (State is TerminatingAbnormally) {
        ReportUnhandledEvent(e);
      }
      else {
        if (State is ActiveStateBase cs) {
          Exception error = e.Error;
          // An IOException ends the session through TerminatingAbnormally. Any other error during
          // a message is logged as a warning and the client returns to Ready, so the connection
          // stays usable. In both cases the waiter receives the error.
          if (error is IOException) {
            cs.SetError(error);
            SetState(new TerminatingAbnormally(error));
          }
          else {
            Warning($@"E2209-02: SMTP message transmission error [{error.GetType().Name}] in state [{State}]:", error);
            cs.SetError(error);
            SetState(new Ready());
          }
        }
        else {
          base.ProcessError(e);
        }
      }
    }

    protected virtual void OnAuthenticationResponse(ResponseReceivedEvent e) {
      if (State is AuthenticateUser) {
        if (e.Status == 334) {
          SetState(new AuthenticatePassword());
        }
        else {
          TriggerError("E2765-09: SMTP response AUTH status " + e.Status + ", expected 334.");
        }
      }
      else if (State is AuthenticatePassword) {
        if (e.Status == 235) {
          // A 235 reply means the credentials were accepted; any other status fails the session.
          SetState(new Ready());
        }
        else {
          TriggerError("E2251-35: authentication failed.");
        }
      }
      else {
        TriggerError("E2765-08: SMTP authentication not supported in state [" + State + "].");
      }
    }

    /// <summary>
    /// Runs first on entering Submission and again on each 250 reply. With two recipients it sends
    /// MAIL FROM (Index becomes 0), RCPT TO for recipient 0 (1), RCPT TO for recipient 1 (2), and
    /// then DATA.
    /// </summary>
    private void ContinueSubmission(Submission state) {

      var mp = state.E.Parameters;

      // index is -1 when we start by sending the sender
      if (state.Index < 0) {
        SendCommand("MAIL FROM: " + QuoteEmailAddress(mp.Sender));
        state.Index++;
      }
      // if we dont proceed to data, then send remaining parameters
      else if ((mp.Recipients != null) && (state.Index < mp.Recipients.Length)) {
        // A null Recipients array means no RCPT TO is sent, so DATA follows MAIL FROM directly.
        SendCommand("RCPT TO: " + QuoteEmailAddress(mp.Recipients[state.Index]));
        state.Index++;
      }
      else {
        SendCommand("DATA");
      }
    }

    private void StartTransmission(Transmission snew) {

      // process and send data

      var stream = snew.E.Content;

      var buffer = snew.Buffer;
      // Reads at most one buffer per call; the next chunk is read when the SentEvent for this one
      // is processed.
      int length = stream.Read(buffer, 0, buffer.Length);

      if (0 < length) {
        SendEscapeDot(ref snew.state, buffer, 0, length);
      }
      else {
        // The state is set before the terminator is sent, so the server's reply to the end of DATA
        // is handled in Conclusion.
        SetState(new Conclusion(snew));
        // Ends DATA with a line holding only '.'; SendCommand adds its CR LF. A body that ended
        // its last line already (state 0) gets no further CR LF, so no empty line is added to it.
        SendCommand(snew.state == 0 ? "." : "\r\n.");
      }
    }

    /// <summary>
    /// Dot-stuffing: a '.' at the start of a line is sent twice, so a body line cannot be mistaken
    /// for the terminator. Bytes are scanned as single characters. A line starts after CR LF or
    /// after a bare LF seen at a line start. A CR followed by anything other than LF does not start
    /// a line.
    /// </summary>
    private void SendEscapeDot(ref int state, byte[] buffer, int offset, int length) {
      // state:
      // 0 - empty line
      // 1 - right after CR
      // (2 - not at the begining of a line)

      int i, j;
      int end = offset + length;
      i = j = offset;
      for (; i < end; ++i) {
        char c = (char)buffer[i];

        if (state == 0) { // empty line
          // Sends everything up to and including the dot, then sets j to the dot so it goes out
          // again with the next segment. Example: "a\r\n.b" is sent as "a\r\n", ".", ".b", which
          // makes "a\r\n..b".
          if (c == '.') {
            if (j < i) {
              SendData(buffer, j, i - j);
            }
            SendData(buffer, i, 1);
            j = i;
            state = 2;
          }
          else if (c == '\r') {
            state = 1;
          }
          else if (c == '\n') {
            state = 0;
          }
          else {
            state = 2;
          }
        }
        else if (state == 1) { // right after CR
          if (c == '\n') {
            state = 0; // empty line
          }
          else {
            state = 2;
          }
        }
        else if (state == 2) {
          if (c == '\r') {
            state = 1;
          }
        }
      }
      // Sends the unsent rest of the chunk; the loop does not send it.
      if (j < i) {
        SendData(buffer, j, i - j);
      }

    }

    /// <summary>
    /// SASL PLAIN message: authorization id, NUL, user name, NUL, password, encoded as Base64. The
    /// user name is used for both ids.
    /// </summary>
    private string ConstructPlainAuthentication() {
      var stream = new MemoryStream();
      stream.Write(Encoding.UTF8.GetBytes(UserName));
      stream.WriteByte(0);
      stream.Write(Encoding.UTF8.GetBytes(UserName));
      stream.WriteByte(0);
      stream.Write(Encoding.UTF8.GetBytes(Password));
      return Convert.ToBase64String(stream.ToArray());
    }

    private bool ValidateCredentialsPresented() {
      return (UserName != null) && (Password != null);
    }

    private string QuoteEmailAddress(MimeMailAddress address) {
      // Wraps the address in angle brackets as the MAIL FROM and RCPT TO commands require, e.g.
      // "<a@b>"; a null address throws.
      return "<" + address.Address + ">";
    }
  }

  public class SmtpClientException : Exception {
    public SmtpClientException(string message, Exception inner = null) : base(message, inner) {
    }
  }

  public class SmtpConnectException : AggregateException {
    public SmtpConnectException(string message, IEnumerable<Exception> inner) : base(message, inner) {
    }
  }

  public class SmtpClientServerStatusException : SmtpClientException {
    public int Status { get; }

    /// <summary>
    /// Keeps the numeric reply code in Status so callers can test it without parsing the message
    /// text.
    /// </summary>
    public SmtpClientServerStatusException(int status, string message) : base($@"E4088-06: SMTP-{status}: status unsuccessful: {message}") {
      Status = status;
    }
  }

  public class SmtpMessageParameters {
    /// <summary>
    /// Defines the "MAIL FROM" and "RCPT TO" parameters of the SMTP transaction.
    /// </summary>
    public MimeMailAddress Sender;

    /// <summary>
    /// Recipients are sent in array order, each as one RCPT TO command; null is treated as an empty
    /// list.
    /// </summary>
    public MimeMailAddress[] Recipients;

  }
}

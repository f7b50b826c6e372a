using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;

using Communication.Interfaces.HTTP;
using Communication.Server.HTTP.Abstract;

namespace Communication.Server.HTTP.Implementation.Context
{
  /// <summary>Defines the network I/O layer: the connection's stream (plain or SSL), receiving and sending.</summary>
  public abstract class HttpContext050IO : HttpContext040Diagnostics, IHttpContextSecurity
  {
    /// <summary>Defines the completion of the SSL negotiation.</summary>
    protected class SecurityCompleteEvent : HttpContextEventBase
    {
      /// <summary>Constructs an instance.</summary>
      /// <param name="ar">The async result of the negotiation.</param>
      public SecurityCompleteEvent(IAsyncResult ar) { AR = ar; }
      /// <summary>Gets the async result.</summary>
      public readonly IAsyncResult AR;
    }

    private readonly HttpServer _server;
    private readonly TcpClient _client;
    private Stream _io;
    private SslStream _ssl;
    private bool _reading;
    private long _received;
    private long _sent;
    private object _securitycontext;

    /// <summary>The receive buffer.</summary>
    protected readonly byte[] ReceiveBuffer = new byte[BufferSize];

    /// <summary>Constructs an instance.</summary>
    /// <param name="server">The owning server.</param>
    /// <param name="client">The accepted client.</param>
    protected HttpContext050IO(HttpServer server, TcpClient client)
    {
      _server = server ?? throw new ArgumentNullException(nameof(server));
      _client = client ?? throw new ArgumentNullException(nameof(client));

      AddHandler<SecurityStartEvent>(ProcessSecurityStart);
      AddHandler<SecurityCompleteEvent>(ProcessSecurityComplete);
      AddHandler<ReceiveStartEvent>(ProcessReceiveStart);
      AddHandler<ReceiveCompleteEvent>(ProcessReceiveComplete);
    }

    internal override HttpServer S => _server;
    /// <summary>Gets the client TCP accept interface.</summary>
    public override TcpClient Client => _client;
    /// <summary>Gets for the I/O interface.</summary>
    public override Stream IO => _io;
    /// <summary>Gets if this instance is executing over a secure socket.</summary>
    public override bool IsSecure => _ssl != null;
    /// <summary>Gets what the server's client certificate check gave for this connection.</summary>
    public object SecurityContext => _securitycontext;

    public override long BytesReceived => _received;
    public override long BytesSent => _sent;
    public override long InputBytes => _received;
    public override long OutputBytes => _sent;

    /// <summary>Takes received bytes: the derived layer parses them.</summary>
    /// <param name="buffer">The bytes.</param>
    /// <param name="offset">The first byte.</param>
    /// <param name="count">The byte count.</param>
    protected abstract void ProcessReceived(byte[] buffer, int offset, int count);

    /// <summary>Gives a derived layer a chance to take bytes kept from an earlier read.</summary>
    /// <returns>True if bytes were taken and no read is needed now.</returns>
    protected virtual bool ProcessPending() { return false; }

    protected override void AcquireIOStream()
    {
      _io = _client.GetStream();
    }

    protected override void SwitchToIOStream(Stream s)
    {
      _io = s ?? throw new ArgumentNullException(nameof(s));
    }

    protected override bool IsReadyToReceive() { return !_reading && !(State is IShutdown); }

    private void ProcessSecurityStart(SecurityStartEvent e)
    {
      try
      {
        RemoteCertificateValidationCallback validate = null;
        if (S.RequireClientCertificate) validate = ValidateClientCertificate;

        _ssl = new SslStream(_io, false, validate);
        SwitchToIOStream(_ssl);
        TraceDebug(ShowCertificates, "M4554-17: SSL negotiation ...");
        _ssl.BeginAuthenticateAsServer(S.GetServerCertificate(), S.RequireClientCertificate, S.Protocols, false, ar => QueueEvent(new SecurityCompleteEvent(ar)), null);
      }
      catch (Exception ex)
      {
        QueueEvent(new TerminalErrorEvent(ex));
      }
    }

    /// <summary>Checks the client's certificate: the server's own check first, else its validator event.</summary>
    private bool ValidateClientCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errors)
    {
      if (certificate == null) return false;
      CertificateChain = chain;

      var result = S.CheckClientCertificate(certificate, chain, ClientIP);
      if (result != null)
      {
        _securitycontext = result.SecurityContext;
        TraceDebug(ShowCertificates, "M4554-21: client certificate " + certificate.Subject + (result.Accepted ? " accepted." : " refused."));
        return result.Accepted;
      }
      return S.ValidateClientCertificate(sender, certificate, chain, errors);
    }

    private void ProcessSecurityComplete(SecurityCompleteEvent e)
    {
      try
      {
        _ssl.EndAuthenticateAsServer(e.AR);
        if (_ssl.RemoteCertificate != null) ClientCertificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(_ssl.RemoteCertificate);
        SetState(new SecurityEstablished());
        QueueEvent(new StartEvent());
      }
      catch (Exception ex)
      {
        QueueEvent(new TerminalErrorEvent(ex));
      }
    }

    private void ProcessReceiveStart(ReceiveStartEvent e)
    {
      if (!(State is IShouldReceive) || State is RawMode || _reading) return;
      if (ProcessPending()) return;

      try
      {
        _reading = true;
        _io.BeginRead(ReceiveBuffer, 0, ReceiveBuffer.Length, ar => QueueEvent(new ReceiveCompleteEvent(ar)), null);
      }
      catch (Exception ex)
      {
        _reading = false;
        QueueEvent(new CloseEvent(ex.GetType().Name));
      }
    }

    private void ProcessReceiveComplete(ReceiveCompleteEvent e)
    {
      int count;
      _reading = false;

      try
      {
        count = _io.EndRead(e.AR);
      }
      catch (Exception ex)
      {
        if (!(State is IShutdown)) QueueEvent(new CloseEvent(ex.GetType().Name));
        return;
      }

      if (State is IShutdown) return;
      if (count <= 0)
      {
        QueueEvent(new CloseEvent("end-of-stream"));
        return;
      }

      _received += count;
      TraceDebug(ShowIO, "M4554-18: received " + count + " byte(s).");
      try
      {
        ProcessReceived(ReceiveBuffer, 0, count);
      }
      catch (Exception ex)
      {
        QueueEvent(new TerminalErrorEvent(ex));
      }
    }

    /// <summary>Writes the response to the connection: the encoded header, then the content.</summary>
    /// <param name="response">The response.</param>
    /// <param name="withcontent">False for HEAD: the header only.</param>
    protected void SendResponse(IHttpResponseToContext response, bool withcontent)
    {
      var buffer = new byte[BufferSize];
      int count;

      while (0 < (count = Read(response.ReadEncodedHeader, buffer)))
        Send(buffer, count);

      while (0 < (count = Read(response.ReadContent, buffer)))
        if (withcontent) Send(buffer, count);

      _io.Flush();
    }

    /// <summary>Sends the interim answer "100 Continue" (RFC 7231 5.1.1).</summary>
    protected void SendContinue()
    {
      var bytes = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
      Send(bytes, bytes.Length);
      _io.Flush();
    }

    private static int Read(Action<byte[], Action<int, Exception>> read, byte[] buffer)
    {
      var tcs = new System.Threading.Tasks.TaskCompletionSource<int>();
      read(buffer, (count, error) => { if (error != null) tcs.SetException(error); else tcs.SetResult(count); });
      return tcs.Task.GetAwaiter().GetResult();
    }

    private void Send(byte[] buffer, int count)
    {
      _io.Write(buffer, 0, count);
      _sent += count;
      TraceDebug(ShowIO, "M4554-19: sent " + count + " byte(s).");
    }

    /// <summary>Closes the connection's stream and socket.</summary>
    protected void CloseConnection()
    {
      try { _io?.Dispose(); } catch (Exception) { }
      try { _client.Close(); } catch (Exception) { }
    }
  }
}

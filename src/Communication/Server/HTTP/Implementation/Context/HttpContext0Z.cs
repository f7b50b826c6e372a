using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web;

using Communication.Exceptions;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.Readers;

namespace Communication.Server.HTTP.Implementation.Context
{
  /// <summary>Defines the concrete per-connection context: reads a request, executes its handler, sends the response, and then keeps
  /// the connection alive for the next request, closes it, or hands it to a raw-socket service.</summary>
  public sealed class HttpContext0Z : HttpContext050IO, IRawSocketContext
  {
    /// <summary>Defines the event that starts reading the next request of a kept-alive connection.</summary>
    private class NextRequestEvent : HttpContextEventBase { }

    private readonly HttpServerClientInfo _info;
    private HttpRequestReader _reader;
    private HttpContentReader _content;
    private HttpLocalRequest _request;
    private HttpLocalResponse _response;
    private byte[] _pending;
    private IRawSocketService _rawservice;
    private object _rawparam;
    private bool _rawstarted;

    /// <summary>Constructs an instance.</summary>
    /// <param name="server">The owning server.</param>
    /// <param name="client">The accepted client.</param>
    public HttpContext0Z(HttpServer server, TcpClient client) : base(server, client)
    {
      _info = HttpServerConnectionManager.GetInfo(client);
      _info.ReportContext(this, HttpServerClientEvent.Created);
      AddHandler<NextRequestEvent>(ProcessNextRequest);
    }

    protected override HttpLocalRequest Q => _request;
    protected override HttpLocalResponse R => _response;
    public override HttpResponseBase Response => _response;

    public override HttpRequestReader Reader => _reader;
    protected override bool IsContentReaderCompleted => _content == null || _content.IsCompleted;
    protected override bool IsProtocolSwitching => _rawservice != null;
    public override HttpServerClientInfo Info => _info;

    /// <summary>Starts serving the connection.</summary>
    internal void Start() { QueueEvent(new StartEvent()); }

    public override void Close() { QueueEvent(new CloseEvent("close")); }

    // ---------------------------------------------------------------------------------------- request

    protected override void StartRequest()
    {
      _reader = new HttpRequestReader();
      _content = null;
      _request = null;
      _response = null;
    }

    protected override void StartResponse()
    {
      _response?.Cleanup();
      _response = new HttpLocalResponse(this, _request);
    }

    protected override bool ProcessPending()
    {
      if (_pending == null) return false;
      var pending = _pending;
      _pending = null;
      ProcessReceived(pending, 0, pending.Length);
      return true;
    }

    protected override void ProcessReceived(byte[] buffer, int offset, int count)
    {
      int limit = offset + count;

      if (State is ReadHeader || State is KeepAlive)
      {
        _reader.ProcessData(buffer, ref offset, limit);
        if (_reader.IsHeaderCompleted)
        {
          _request = new HttpLocalRequest(_reader, GetNextRequestID(), IsSecure, ServerIP?.ToString());
          StartResponse();
          TraceReadHeaders();
          _content = _request.CreateContentReader();
          SetState(new ReadContent());
          // A client that asks first (Expect: 100-continue) sends its body only after the interim answer.
          if (!IsContentReaderCompleted && string.Equals(_request.Headers["Expect"], "100-continue", StringComparison.OrdinalIgnoreCase))
            SendContinue();
        }
      }

      if (State is ReadContent)
      {
        while (_content != null && offset < limit && !_content.IsCompleted)
          _content.ProcessData(buffer, ref offset, limit - offset);

        if (IsContentReaderCompleted)
        {
          // Bytes past this request (a pipelined next request) wait for the next ReadHeader.
          if (offset < limit)
          {
            _pending = new byte[limit - offset];
            Buffer.BlockCopy(buffer, offset, _pending, 0, _pending.Length);
          }
          if (S.EnableReceiveTimeout) ClearContextTimer();
          QueueEvent(new RequestCompleteEvent());
          return;
        }
      }

      // A request begun must go on arriving: a stall of RequestReceiveTimeout closes the connection.
      if (S.EnableReceiveTimeout) SetContextTimer(RequestReceiveTimeout);
      QueueEvent(new ReceiveStartEvent());
    }

    // ---------------------------------------------------------------------------------------- execution

    protected override void OnExecuteInitiate()
    {
      _executeinitiated = true;
      S.ReportCall();
      if (!_info.QueueExecute(this))
      {
        EmitErrorResponse(new ServerBusyException());
      }
    }

    internal override void TriggerExecute()
    {
      _info.ReportContext(this, HttpServerClientEvent.ExecuteRun);
      Task.Run(() => Execute());
    }

    /// <summary>Runs the handler mapped for the request's path (on a pool thread).</summary>
    private void Execute()
    {
      try
      {
        var handler = S.FindRouteHandler(_request.Path, out _);
        if (handler == null) throw new UriNotMappedException(_request.Path);

        var wrapper = S.WrapperFactory.Create(handler, this);
        if (wrapper is Communication.Interfaces.IHttpAsyncHandler async)
        {
          async.BeginProcessRequest(this, ar =>
          {
            try
            {
              async.EndProcessRequest(ar);
              QueueEvent(new ExecuteCompletedEvent());
            }
            catch (Exception ex)
            {
              QueueEvent(new ExecuteErrorEvent(ex));
            }
          }, null);
        }
        else
        {
          wrapper.Process(this, null, null);
          QueueEvent(new ExecuteCompletedEvent());
        }
      }
      catch (Exception ex)
      {
        QueueEvent(new ExecuteErrorEvent(ex));
      }
    }

    protected override void OnExecuteAsyncStarted() { }

    protected override void OnExecuteAsyncWait() { }

    protected override void OnExecuteCompleted()
    {
      _info.ReportContext(this, HttpServerClientEvent.ExecuteCompleted);
      OnExecuteContinue();
    }

    protected override void OnExecuteError(Exception error)
    {
      _info.ReportContext(this, HttpServerClientEvent.ExecuteCompleted);
      if (State is Executing) EmitErrorResponse(error);
      else QueueEvent(new CloseEvent(error));
    }

    /// <summary>Sends the response once the handler is done.</summary>
    protected override void OnExecuteContinue()
    {
      if (!(State is Executing)) { ReportUnhandledEvent("execute-continue"); return; }

      try
      {
        SetState(new WriteHeader());
        _response.Finish();
        ReportResponseStatus(_response.StatusCode);
        SendResponse(_response, _request.HttpMethod != "HEAD");
        SetState(new WriteContent());
        QueueEvent(new ResponseDeliveredEvent());
      }
      catch (Exception ex)
      {
        QueueEvent(new TerminalErrorEvent(ex));
      }
    }

    protected override void OnSendComplete()
    {
      if (State is IShutdown) return;

      _response.Cleanup();
      // A failed upgrade was answered with its error and closes: its service is not started.
      if (_rawservice != null && !ShouldCloseConnection)
        SetState(new RawMode());
      else if (ShouldCloseConnection || _request.IsConnectionClose)
        QueueEvent(new CloseEvent("connection-close"));
      else
        QueueEvent(new TransactionCompletedEvent());
    }

    protected override void OnEnterCompleted()
    {
      base.OnEnterCompleted();
      QueueEvent(new NextRequestEvent());
    }

    private void ProcessNextRequest(NextRequestEvent e)
    {
      if (!(State is Completed)) return;
      SetState(new KeepAlive());
      SetState(new ReadHeader());
    }

    // ---------------------------------------------------------------------------------------- raw mode

    public void SwitchToRawMode(IRawSocketService service, object rsparam = null)
    {
      _rawparam = rsparam;
      _rawservice = service ?? throw new ArgumentNullException(nameof(service));
    }

    protected override void OnEnterRawMode()
    {
      base.OnEnterRawMode();
      ClearContextTimer();
      _rawservice.Closed += (sender, args) => QueueEvent(new CloseEvent("raw-service-closed"));
      _rawstarted = true;
      try
      {
        _rawservice.Start(this, _rawparam);
      }
      catch (Exception ex)
      {
        QueueEvent(new TerminalErrorEvent(ex));
      }
    }

    Stream IRawSocketContext.Socket => IO;

    bool IRawSocketContext.IsConnected => !(State is IShutdown) && (Client.Client?.Connected ?? false);

    void IRawSocketContext.SetTimeout(object key, double timeout, Action action) { S.Timers.SetTimeout(key, timeout, action); }

    void IRawSocketContext.ClearTimeout(object key) { S.Timers.CancelTimeout(key); }

    void IRawSocketContext.ExtendSession() { EnableIdleTimer(true); }

    // ---------------------------------------------------------------------------------------- cleanup

    protected override void Cleanup()
    {
      if (_rawstarted)
      {
        _rawstarted = false;
        try { _rawservice.Stop(this); } catch (Exception ex) { Warning("W4554-20: raw service stop failed: " + ex.Message, ex); }
      }
      _response?.Cleanup();
      CloseConnection();
      _info.ReportContext(this, HttpServerClientEvent.Closed);
      base.Cleanup();
    }
  }
}

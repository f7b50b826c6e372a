using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Infrastructure;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Diagnostics;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Logical.Processing;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Network.Routing;
using BRIVOTEC.Security;
using Common;
using Common.Statistics;
using Common.Stateful;

namespace BRIVOTEC.Network.Logical
{
  /// <summary>
  /// Represents the abstract functionality of a network adapter that interfaces to the physical network.
  /// </summary>
  public abstract partial class NetworkAdapter : StatefulObject, INetworkAdapter, IDisposable, IServiceProvider, INetworkAdapterAsync, INetworkAdapterDiagnostics
  {
    #region properties

    /// <summary>
    /// Gets the collection of the adapter's connection.
    /// </summary>
    public abstract IEnumerable<IConnector> Connections
    {
      get;
    }

    /// <summary>
    /// Gets if connection is pending (connection exists, yet delayed).
    /// </summary>
    protected abstract bool IsConnectionPending
    {
      get;
    }

    /// <summary>
    /// Gets or sets the adapter's network address.
    /// </summary>
    public abstract NetworkAddress LocalAddress
    {
      get; set;
    }

    /// <summary>
    /// Returns the assigned connection manager.
    /// </summary>
    protected virtual IConnectionManager CM
    {
      get { return (null); }
    }

    /// <summary>
    /// Returns the entries available in the network routing table.
    /// </summary>
    public IEnumerable<ILogicalDestination> Entries
    {
      get { return (NRT.Entries); }
    }

    /// <summary>
    /// Gets the ID of this network adapter.
    /// </summary>
    public int ID
    {
      get;
    }

    /// <summary>
    /// Gets the network routing table for this adapter.
    /// </summary>
    internal NetworkRoutingTable NRT
    {
      get { return (_adaptermap.Value); }
    }

    /// <summary>
    /// Gets the adapter's physical endpoints.
    /// </summary>
    public virtual IEnumerable<string> PhysicalEndpoints
    {
      get { return (new string[0]); }
    }

    /// <summary>
    /// Gets or sets the security provider.
    /// </summary>
    public ISecurityProvider Security
    {
      // With no explicit provider, the shared NetworkAddressManager provider is used.
      get { return (_explicitsecurity ?? NetworkAddressManager.Security); }
      // Blocks until the pump applies the change; ProcessSecurity only accepts it in the Initial
      // state and otherwise the wait rethrows the error.
      set { this.QueueEvent(new SecurityEvent(value)).WaitAndValidate(); }
    }

    /// <summary>
    /// Gets or set if connector frames should be enabled.
    /// </summary>
    public bool ShowConnectorFrames
    {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets a tag value for this adapter.
    /// </summary>
    public string Tag
    {
      get;
      set;
    }

    #endregion


    #region eventing

    /// <summary>
    /// Signalled when the network adapter's routing has changed.
    /// </summary>
    public event EventHandler RoutingChange
    {
      add 
      { 
        lock(_syncroot)
          _routingchange += value;
      }

      remove
      {
        lock (_syncroot)
          _routingchange -= value;
      }
    }
    private EventHandler _routingchange;

    public event EventHandler Tick
    {
      add
      {
        lock (_syncroot)
          _tick += value;
      }

      remove
      {
        lock (_syncroot)
          _tick -= value;
      }
    }
    private EventHandler _tick;

    #endregion


    #region construction

    /// <summary>
    /// Creates a new instance of the object.
    /// </summary>
    public NetworkAdapter()
    {
      ID = ObjectNumberFactory.GetNextID();
      Tag = ID.ToString();

      _stopwaiters = new WaitableEventQueue<WaitableEvent>();
      _readywaiters = new WaitableEventQueue<WaitableEvent>();
      // The routing table is built on first use, so LocalAddress must be set before NRT, Entries
      // or any bind touches it.
      _adaptermap = new Lazy<NetworkRoutingTable>(ValidateNetworkRoutingTable);
      _contexts = new HashSet<MessageContext>();
      _routewaiters = new HashSet<MessageContext>();

      AddHandler<BindEvent>(ProcessBind);
      AddHandler<StartEvent>(ProcessStart);
      AddHandler<SecurityEvent>(ProcessSecurity);
      AddHandler<DispatchEvent>(ProcessDispatch);
      AddHandler<AdapterBindingQueryEvent>(ProcessAdapterBindingQuery);
      AddHandler<MessageContext>(ProcessContext);
      AddHandler<RoutingEvent>(ProcessRouting);
      AddHandler<DiscardEvent>(ProcessDiscard);
      AddHandler<ReportEvent>(ProcessReport);
      AddHandler<TickEvent>(ProcessTick);
      AddHandler<StopEvent>(ProcessStop);
      AddHandler<StoppedEvent>(ProcessStopped);

      // initialize maintenance timer (pending events are handled periodically here)
      _periodictimer = new Timer(e => QueueEvent(new TickEvent()));
    }
    #endregion


    #region properties - diagnostics

    protected override bool ShowEvents
    {
      get { return (ClassTrace.IsTraceEnabled(typeof(NetworkAdapterEventsTraceFlag))); }
    }

    protected override bool ShowState
    {
      get { return (ClassTrace.IsTraceEnabled(typeof(NetworkAdapterStateTraceFlag))); }
    }

    protected bool ShowVerbose
    {
      get { return (ClassTrace.IsTraceEnabled(typeof(NetworkAdapterVerboseTraceFlag))); }
    }

    protected bool ShowIO
    {
      get { return (ClassTrace.IsTraceEnabled(typeof(NetworkAdapterIOTraceFlag))); }
    }

    protected bool ShowConnection
    {
      get { return (ClassTrace.IsTraceEnabled(typeof(NetworkAdapterConnectionTraceFlag))); }
    }

    protected bool ShowBind
    {
      get { return (ClassTrace.IsTraceEnabled(typeof(NetworkAdapterBindTraceFlag))); }
    }

    protected bool ShowDiscarded
    {
      get { return (ClassTrace.IsTraceEnabled(typeof(NetworkAdapterDiscardedTraceFlag))); }
    }

    protected bool ShowCleanup
    {
      get { return (ShowVerbose); }
    }

    protected bool ShowContext
    {
      get { return (ClassTrace.IsTraceEnabled(typeof(NetworkAdapterContextTraceFlag))); }
    }

    #endregion


    #region overrides

    public override string ToString()
    {
      return (GetType().Name + ((Tag != null) ? "(" + Tag + ")" : null));
    }

    protected void Warning(string message, params object[] data)
    {
      Warning(true, message, data);
    }

    protected override bool ShouldShowEvent(object e)
    {
      return (!(e is TickEvent));
    }
    #endregion


    #region methods

    /// <summary>
    /// Disposes the object.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      // The flag is set before the stop is queued so that ProcessStopped moves to Final instead of
      // Initial. Dispose does not wait for the stop to finish.
      _wasdisposed = true;
      QueueEvent(new StopEvent());
    }
    private bool _wasdisposed;

    /// <summary>
    /// Returns the type service of a specified implementation.
    /// </summary>
    /// <param name="stype">Specifies the service object type.</param>
    /// <returns>Returns the specified service implementation.</returns>
    public virtual object GetService(Type stype)
    {
      if (stype == typeof(INetworkAdapter))
        return (this);
      if (stype == typeof(IConnectionManager))
        return (CM);
      if (stype == typeof(ISecurityProvider))
        return (Security);
      return (null);
    }

    /// <summary>
    /// Starts the network adapter.
    /// </summary>
    public void Start()
    {
      QueueEvent(new StartEvent()).Wait();
    }

    // processes start event
    private void ProcessStart(StartEvent e)
    {
      bool suspend = false;
      Exception error = null;
      try
      {
        // if still in initial state, 
        // transition to ready (listener, service availability, if any)
        // handler may suspend current transition (async setup)
        InitializeIf();
        // Start fails unless InitializeIf reached Ready; calling it again while Ready succeeds.
        if (!(State is Ready))
          throw (new InvalidOperationException("E4852-14: cannot start in state [" + State + "]."));
      }
      catch (Exception x)
      {
        error = x;
      }
      if (!suspend)
        e.Complete(error);
    }

    /// <summary>
    /// Stops the network adapter.
    /// </summary>
    public void Stop()
    {
      QueueEvent(new StopEvent()).Wait();
    }
    #endregion


    #region methods - bind

    /// <summary>
    /// Binds the specified Node/Object to the network adapter. When needed, 
    /// some adapters use this routine to register the specified Node/Object in 
    /// the encompassing security provider.
    /// </summary>
    /// <param name="argument">Specifies the object to bind to the network.</param>
    /// <param name="action">Specifies the bind action.</param>
    public void Bind(object argument, BindAction action = BindAction.Bind)
    {
      BindEvent e = new BindEvent(argument, action);

      // Bind() is considered as call-back within event pump processing
      // modifications were therefore made to decrease the severity of this coupling
      if (IsProcessing == true)
        BindHandler(e);
      else e = QueueEvent(e).WaitAndValidate();
    }

    /// <summary>
    /// Synchronous version of Bind() suitable for asynchronous use.
    /// </summary>
    /// <param name="argument">Specifies the object to bind to the network.</param>
    /// <param name="action">Specifies the bind action.</param>
    /// <remarks>Binding may continue after the task completes. A given service should be assumed available once the Task has completed.</remarks>
    public Task BindAsync(object argument, BindAction action = BindAction.Bind)
    {
      BindEvent e = new BindEvent(argument, action);

      // unlike Bind(), we do not simulate synchronous processing here
      return (QueueEvent(e).Task);
    }
    #endregion


    #region methods - dispatching

    public void Dispatch(Message message, object source = null)
    {
      this.QueueEvent(ContextCreate(message, source));
    }
    #endregion


    #region methods - diagnostics (public)

    /// <summary>
    /// Gets the adapter bindings with the specified scope.
    /// </summary>
    /// <param name="scope">Specifies the binding scope request.</param>
    /// <returns>Returns the adapter's network bindings.</returns>
    public IEnumerable<AdapterData> GetAdapterBindings(BindScope scope)
    {
      AdapterBindingQueryEvent query = new AdapterBindingQueryEvent(scope);
      // Same re-entrancy rule as Bind: inside the pump the query runs inline instead of waiting on
      // itself.
      if (IsProcessing == true)
      {
        ProcessAdapterBindingQuery(query);
        return (query.Result);
      }
      return (QueueEvent(query).WaitAndValidate().Result);
    }
    #endregion


    #region methods - diagnostics (internal)

    public bool IsRouteAvailable(NetworkAddress address)
    {
      return (NRT.GetEntry(address, false)?.IsAvailable == true);
    }
    #endregion


    #region methods - state management

    protected override void OnEnterState(StatefulObject.StateBase snew)
    {
      base.OnEnterState(snew);

      // ready state
      if (snew is Ready)
      {
        ComponentRegistry.Instance.Register(this);
        OnEnterReady();
        // Waiters blocked for readiness are released only after registration and OnEnterReady have
        // run.
        _readywaiters.Complete(null, null);
        ScheduleTick(true);
      }

      // stopping state
      else if (snew is Stopping)
      {
        // A derived OnEnterStopping that returns false must queue the StoppedEvent itself once its
        // connections are closed; until then the adapter stays in Stopping.
        if (OnEnterStopping() == true)
          QueueEvent(new StoppedEvent());
      }

      // initial state
      else if (snew is Initial)
      {
        // Returning to Initial releases every Stop caller queued during Stopping.
        _stopwaiters.Complete(null, null);
      }

      // final state
      else if (snew is Final)
      {
        _periodictimer.Dispose();
        ComponentRegistry.Instance.UnRegister(this);
        // Ready waiters fail with ObjectDisposedException since Ready can no longer be reached
        // after Final.
        _readywaiters.Complete(new ObjectDisposedException(GetType().Name), null);
        _stopwaiters.Complete(null, null);
        base.Dispose(true);
      }
    }

    protected virtual void OnEnterReady()
    {
    }

    protected virtual bool OnEnterStopping()
    {
      return (true);
    }

    protected override void OnExitState(StatefulObject.StateBase sold)
    {
      base.OnExitState(sold);

      if (sold is Ready)
      {
        ScheduleTick(false);
      }
    }
    #endregion


    #region methods - state machine handlers

    private void InitializeIf()
    {
      // initialize if initial
      if (State is Initial)
        SetState(new Ready());
    }


    private void ProcessBind(BindEvent e)
    {
      // default version
      // takes no action but completes as series of wait calls are used to bind to the service

      bool suspend = false;
      Exception error = null;

      try
      {
        // initialize if needed
        InitializeIf();

        // if ready - node participates in the network
        // note: this routine may allow bind requests when in initial state
        if (State is Ready)
        {
          suspend = BindHandler(e);
        }
        else throw (new InvalidOperationException("E4033-10: network adapter is not ready."));
      }

      catch (Exception x)
      {
        error = x;
      }

      // complete 
      if (ShowBind == true)
      {
        Log.Create(error == null ? LogSeverity.Report : LogSeverity.Warning)
          .WithHeader("[{0,-30}] M4032-08: bind ({1,-10}: {2})", this, e.Action, e.Argument)
          .Submit();
      }

      // A handler that returns true (suspend) takes over the job of completing the event later.
      if (suspend == false)
        e.Complete(error);
    }

    private void ProcessSecurity(SecurityEvent e)
    {
      Exception error = null;

      try
      {
        // react only when provider is explicit (substitution)
        // NOTE: this should be reworked if adapters are to support substitution via multiple providers
        // in the present model, adapters are assumed to match provider

        if (State is Initial)
        {
          // only substitute explicit (non-default) provider
          if ((e.Provider != null) && !ReferenceEquals(_explicitsecurity, e.Provider))
          {
            _explicitsecurity = e.Provider;
            Trace(ShowVerbose, "M4074-03: using custom security [" + _explicitsecurity + "].");
          }
        }
        else throw (new InvalidOperationException("E4049-07: security cannot be assigned in state [" + State + "]."));
      }
      catch (Exception x)
      {
        error = x;
      }

      // complete
      e.Complete(error);
    }
    #endregion


    #region methods - internal event handlers

    // a queued dispatch event runs its message like Dispatch does
    private void ProcessDispatch(DispatchEvent e)
    {
      ProcessContext(ContextCreate(e.Message, e.Source));
    }

    private void ProcessDiscard(DiscardEvent e)
    {
      // discard the context
      ContextDiscard(e.Context);
    }

    private void ProcessContext(MessageContext context)
    {
      try
      {
        // run
        ContextRun(context);
      }
      catch (Exception x)
      {
        Warning("W4028-08: context [" + context + "] processing error [" + x.GetType().Name + "]:", x);
        // Failing and requeuing the context lets its state machine reach discard, so a status
        // reply can still reach the sender.
        context.SetFailed(x);
        QueueEvent(context);
      }
    }

    private void ProcessReport(ReportEvent e)
    {
      try
      {
        switch (e.Subject)
        {
          case LogicalEntry entry:
            {
              // queue routing event
              QueueEvent(new RoutingEvent(e.Subject));
              break;
            }
          default: throw (new NotSupportedException("E3987-06: report argument [" + e.Subject + "] was not accepted."));
        }
      }
      catch (Exception x)
      {
        Warning("W3987-07: report processing error:", x);
      }
    }

    private void ProcessRouting(RoutingEvent e)
    {
      try
      {
        // check for routing completion
        if ((e.Sender as LogicalEntry)?.IsAvailable == true)
          ContextRouteWaitersSatisfy(e.Sender as LogicalEntry);

        // invoke handler
        _routingchange?.Invoke(this, null);
      }
      catch (Exception x)
      {
        Warning("W3987-09: routing change handler error:\n" + x.ToSummaryString(), x);
      }
    }

    private void ProcessAdapterBindingQuery(AdapterBindingQueryEvent e)
    {
      Exception error = null;

      try
      {
        e.Result = AdapterBindingQuery(e.Scope).ToList();
      }
      catch (Exception x)
      {
        error = x;
      }

      e.Complete(error);
    }

    private void ProcessTick(TickEvent e)
    {
      try
      {
        // tick
        OnTick();
        _tickerror = null;
      }
      catch (Exception x)
      {
        // Only the first failure in a run of consecutive tick errors is logged; _tickerror is
        // cleared by the next successful tick.
        Warning((_tickerror == null), "W4072-05: adapter tick error [" + x.GetType().Name + "]:", x);
        _tickerror = x;
      }

      finally
      {
        // The tick is re-armed in finally, so a throwing OnTick does not stop the periodic
        // maintenance.
        ScheduleTick(true);
      }
    }
    private Exception _tickerror;

    private void ProcessStop(StopEvent e)
    {
      bool enqueued = false;

      try
      {
        // conforming stop procedure
        // check for valid states
        // NOTE: return if available, otherwise complete

        // initial
        if (State is Initial)
        {
          // Stopping from Initial goes straight to Final, which disposes the adapter.
          SetState(new Final());
        }

        // ready 
        else if (State is Ready)
        {
          // Callers during Ready or Stopping are held in _stopwaiters and complete only when
          // Initial or Final is entered.
          enqueued = _stopwaiters.Enqueue(e);
          SetState(new Stopping());
        }

        // stopping => nothing, allow for multiple calls
        else if (State is Stopping)
        {
          enqueued = _stopwaiters.Enqueue(e);
        }

        // otherwise this is an error
        else ReportUnhandledEvent(e);
      }

      catch (Exception x)
      {
        // return and continue as normal
        Warning("W4072-06: stop exception in state [" + State + "], ignored:", x);
      }

      // Events that were not queued, including failed ones, are completed at once so Stop() never
      // hangs.
      if (enqueued == false)
        e.Complete(null);
    }

    private void ProcessStopped(StoppedEvent e)
    {
      // assert we are still in stopping state
      if (State is Stopping)
      {
        if (_wasdisposed == true)
          SetState(new Final());
        else SetState(new Initial());
      }
      else ReportUnhandledEvent(e);
    }
    #endregion


    #region methods - private helpers

    // handles lazy creation of the routing table
    private NetworkRoutingTable ValidateNetworkRoutingTable()
    {
      // create initial network routing table
      NetworkRoutingTable nrt = new NetworkRoutingTable(LocalAddress);

      // bind events
      nrt.Reported += OnRoutingChanged;
      return (nrt);
    }

    /// <summary>
    /// Allows for fast validation of rote address recipients.
    /// </summary>
    /// <param name="address">Specifies the address to validate.</param>
    /// <returns>Returns the validated address object.</returns>
    private NetworkAddress ValidateAddress(NetworkAddress address)
    {
      // note: may not be a performance bottleneck, but if so, we could use Address ID to disperse address table
      return (NetworkAddressManager.ValidateAddress(address));
    }


    // handles bind actions with an assigned parameter
    // dependent adapters may override to specialize bind procesing
    protected virtual bool BindHandler(BindEvent e)
    {
      object argument = e.Argument;
      BindAction action = e.Action;

      switch (argument)
      {
        case INetworkNode node:
          {
            switch (action)
            {
              case BindAction.Bind: // bind

                // map route to node assuming unambigous binding request
                if (NRT.GetEntry(node.Address, true).AddRoute(new LocalNodeRoute(this, node)) == false)
                  throw (new BindingExistsException("E4028-02: binding request for [" + node + "] was not accepted."));

                Trace(ShowVerbose, "M3968-01: node " + node.Address + " added [" + node + "].");
                break;

              case BindAction.Unbind: // unbind

                // remove route to node
                if (NRT.GetEntry(node.Address, false)?.RemoveRoute(new LocalNodeRoute(this, node)) == true)
                  Trace(ShowVerbose, "M3977-04: node [" + node + "] removed.");
                break;

              default: throw (new NotSupportedException("E3965-02: bind action [" + action + "] was not supported on [" + node + "]."));
            }
          }
          break;

        default: throw (new NotSupportedException("E3965-03: bind action [" + action + "] argument [" + argument + "] was not accepted."));
      }

      // suspend = false
      return (false);
    }

    // handles address map changes
    private void OnRoutingChanged(object sender, EventArgs e)
    {
      QueueEvent(new RoutingEvent(sender));
    }
    #endregion


    #region methods - message context functions

    private MessageContext ContextCreate(Message message, object source)
    {
      // create new messaging context
      MessageContext context = new MessageContext(message, source);
      lock (_contexts)
      {
        Trace(ShowContext, "M4032-09: aaaaa " + context);
        _contexts.Add(context);
      }
      return (context);
    }

    // invoked on a context to cycle it through all available states until it requires external processing
    private void ContextRun(MessageContext context)
    {
      bool redo;
      bool showmessage = false;

      // process loop
      do
      {
        redo = false;
        Trace((ShowContext | showmessage), "M4032-09: ^^^^^ " + context + " ...");

        // show original message
        if (context.State == MPState.Convey)
        {
          Message message = context.Message;
          ILogicalRoute route = context.Route;
          Trace((ShowIO | showmessage), "M4028-13: <---- (" + message.Sender + " => " + message.Recipient + ") " +
                                        (message.RequestTimestamp == default(DateTime) ? "Q" : "R") + " " +
                                        message.Hop + " " + message.ToString().PadRight(48) + " [" + route + "] ...");
        }

        // process context
        MPAction action = context.Run();
        Trace((ShowContext | showmessage), "M4044-03: ===== " + context.ToString().PadRight(60) + " ====> " + action + " ...");

        // determine action
        switch (action)
        {
          case MPAction.Continue: // stay
            // Continue runs the context again straight away on this thread; wait, route and node
            // actions end the loop until an external event requeues the context.
            redo = true;
            break;

          case MPAction.Register: // register recipient
            // ContextRegister always returns true, so registration is followed at once by another
            // pass through the state machine.
            redo = ContextRegister(context);
            break;

          case MPAction.RecipientWait: // wait on recipient
            ContextRouteWait(context);
            break;

          case MPAction.RouteWait: // wait on route
            ContextRouteWait(context);
            break;

          case MPAction.MessageWait: // wait on message
            ContextMessageWait(context);
            break;

          case MPAction.MessageToRoute: // send message to route
            ContextToRoute(context);
            break;

          case MPAction.MessageToNode: // send message to node
            redo = ContextToNode(context);
            break;

          case MPAction.Discard: // discard
            // Discard is queued as its own event instead of running inline, so the status reply is
            // built outside this loop.
            QueueEvent(new DiscardEvent(context));
            break;

          case MPAction.Close: // close
            ContextClose(context);
            break;

          default:
            // An unknown action fails the context and discards it instead of leaving it orphaned.
            context.SetFailed(new NotSupportedException("E4044-04: context action [" + action + "] was not accepted."));
            QueueEvent(new DiscardEvent(context));
            break;
        }
      }
      while (redo);
    }


    private bool ContextRegister(MessageContext context)
    {
      // register context originator/recipient, queue context if route
      // to destination unavailable

      Message message = context.Message;

      try
      {
        // assign timestamp to the message
        message.Timestamp = (message.Timestamp == default(DateTime)) ? TimestampFactory.GetNextTimestamp() : message.Timestamp;

        // validate message sender address and assure existing destination
        NetworkAddress address = ValidateAddress(message.Sender);

        // add source route if available (this type inherits from NetworkMessage)
        // need to update estimated hop count
        LogicalEntry source;
        // A message from a remote connection teaches the table a route back to its sender, with a
        // hop count one higher than the message carried.
        if (context.Origin != null)
        {
          source = NRT.GetEntry(address, true);
          source.AddRoute(new RemoteAdapterRoute(context.Origin, message.Hop + 1));
        }

        // otherwise expect address to exist at this point
        else
        {
          source = NRT.GetEntry(address, false);
          if (source == null)
          {
            // if message is transmission status, accept 'this' as source
            if (message is TransmissionStatusMessage)
            {
              source = NRT.GetEntry(LocalAddress, true);
            }
            else throw (new NetworkAddressUnknownException("E4006-02: message sender routing entry " + address + " unavailable."));
          }
        }
        // assign context routing information
        context.AssignSender(source);

        // check recipient validity
        ContextRecipient(context);
      }
      catch (Exception x)
      {
        context.SetFailed(x);
      }

      // continue processing
      return (true);
    }

    private void ContextRecipient(MessageContext context)
    {
      // validate message recipient address
      NetworkAddress address = ValidateAddress(context.Message.Recipient);

      // identify recipient
      LogicalEntry destination = NRT.GetEntry(address, false);
      if (destination != null)
      {
        context.AssignRecipient(destination);
      }

      // not available but a connection may be pending
      else if (IsConnectionPending == true)
      {
        context.SetRecipientPending();
      }

      // otherwise report it
      else throw (new RouteUnavailableException("E4046-08: destination " + address + " route unavailable."));
    }

    // note: must be thread safe
    private void ContextRouteWait(MessageContext context)
    {
      // wait on recipient routing to express itself
      _routewaiters.Add(context);
    }

    // looks for and processes any route waiters caused by entry
    private void ContextRouteWaitersSatisfy(LogicalEntry entry)
    {
      NetworkAddress address = entry.DestinationAddress;

      // iterate RIS for any destinations that match the specified entry address
      // queue event for processing, remove item from list

      // note: the search routine may be bottleneck, especially on client machines
      // with potentially many hundreds of entries in the routing table
      foreach (MessageContext recipient in _routewaiters.Where(c => ReferenceEquals(c.RecipientAddress, address)).ToList())
      {
        bool queue = false;
        // Only contexts in RecipientWait or Routing are released; other matching waiters stay in
        // the set.
        switch (recipient.State)
        {
          case MPState.RecipientWait:
            recipient.AssignRecipient(entry);
            queue = true;
            break;

          case MPState.Routing:
            queue = true;
            break;
        }

        // found recipient, dequeue and requeue for handling
        if (queue == true)
        {
          _routewaiters.Remove(recipient);
          QueueEvent(recipient);
        }
      }
    }

    // note: must be thread safe
    private void ContextMessageWait(MessageContext context)
    {
      // wait on message assignment to complete

      // support spooling if target message contains a body
      if (context.Message is RelayMessage)
      {
        RelayMessage message = (RelayMessage)context.Message;
        // Spooling is enabled before the completion handler is attached; the context resumes only
        // when the body has finished writing.
        message.Body.EnableSpooling();
        message.Body.OnWritingCompleted += (sender, args) =>
          {
            context.SetMessageReady();
            QueueEvent(context);
          };
      }
    }

    private bool ContextToNode(MessageContext context)
    {
      // send message to a node

      // invoke target node (cross threads)
      ThreadPool.QueueUserWorkItem(ContextToNodeWork, context);
      return (false);
    }

    // implements invokation of messages to/from nodes
    private void ContextToNodeWork(object argument)
    {
      MessageContext context = (MessageContext)argument;
      Message request = context.Message;
      INetworkNode node = context.Node;

      try
      {
        // invoke transaction
        foreach (Message rsp in node.Transact(request))
        {
          // dispatch and continue - allow processing to terminate messaging           
          Dispatch(rsp);
        }
        context.SetCompleted();
      }
      catch (Exception x)
      {
        x = x.PruneToSignificant();

        // permit local node to throw error, note that since we're
        // operating from another thread, it is unclear how this error
        // is being reported

        Warning(true, "W4744-22: CUBE network ADAPTER node [" + node + "] work failed [" + x.GetType().Name + "]:", x);
        context.SetFailed(x);
      }

      // requeue the context
      QueueEvent(context);
    }

    // note: must be thread safe
    private void ContextToRoute(MessageContext context)
    {
      // match connection
      IConnector connector = CM?.Select(context.Route.AdapterAddress);
      if (connector != null)
      {
        context.AssignConnector(connector);
        connector.Dispatch(context.Message, 
          (error) => 
            {
              if (error == null)
                context.SetCompleted();
              else context.SetFailed(error);
              QueueEvent(context);
            });
      }
      else
      {
        context.SetFailed(new ConnectorUnavailableException("R4033-02: connector for " + context.Route.AdapterAddress + " unavailable."));
        QueueEvent(context);
      }
    }

    // completes processing of the specified context
    private void ContextDiscard(MessageContext context)
    {
      // the original intent of this function is to handle various failure indication
      // scenarios between network nodes by extrapolating to the node/adapter boundaries

      // for instance, to support adapting to different route failure semantics, the 
      // routing could signal more the intent/cause of the failure

      // to start, when an error arises at the recipient and status can be conveyed to the originator,
      // we do so 


      Message indication = null;
      Message request = context.Message;

      // status response is required?
      TransmissionStatusCode transmissioncode;
      // A failed status response never produces another status response, so two parties that
      // cannot reach each other do not bounce status messages back and forth.
      bool failureresponsedisabled = IsStatusResponse(request);
      // A status reply is only built when the original sender's routing entry is still available;
      // otherwise the failure is logged and dropped.
      bool failedsenderisroutable = context.Sender?.IsAvailable ?? false;

      if (!failureresponsedisabled && failedsenderisroutable)
      {
        ServiceStatusMessage servicemessage;
        TransmissionStatusMessage message;

        // capture routing errors
        switch (context.FailedInState)
        {
          // failure indication originates at an application layer (a node) or via remote connection
          // between the send connector and receive connector
          //
          // note that the adapter/connector pair hold a 1-1 relation, therefore
          // receive operation already determined that the translated transmission status
          // code is meant for the 'sender'
          case MPState.Execute:
            servicemessage = new ServiceStatusMessage();
            servicemessage.StatusCode = ServiceStatusCode.RequestFailed; // indicates application error
            servicemessage.ErrorMessage = context.Error?.Message;
            indication = servicemessage;
            break;

          default:
            // otherwise construct transmission failure message and indicate to the issuer
            transmissioncode = TranslateExceptionToTransmissionStatusCode(context.Error);

            // trace
            Warning(true, "M5097-06: CUBE context [" + context + "] transmission failed (" + context.State + ", " + transmissioncode + "):", context.Error);

            // performance
            new PerformanceEvent(new string[] { "CUBE.Network.Transmission.Error",
              "CUBE.Network.Transmission.Error." + transmissioncode }).Dispose();

            // send status response                         
            message = new TransmissionStatusMessage();
            message.StatusCode = transmissioncode;
            message.ReasonText = context.Error?.Message;
            indication = message;
            break;
        }
      }

      // indicate
      if (indication != null)
      {
        // prep indication for response
        // message is why we are here, therefore return it to sender (must be a valid address)
        indication.Sender = request.Recipient;
        indication.Recipient = request.Sender;
        indication.RequestTimestamp = request.Timestamp;

        // indicate failure
        Warning(ShowDiscarded, "W3988-05: CUBE context [" + context + "]" + (context.Error != null ? " error [" + context.Error.GetType().Name + "]" : "") + "\n discarding in state [" + context.FailedInState + "] with indication [" + indication + "]:", context.Error);

        // (if status message was just dropped, do not send status again)
        Dispatch(indication);
      }

      // log failure silently
      else
      {
        Warning(ShowDiscarded, "W3988-65: CUBE context [" + context + "] discarded silently in state [" + context.FailedInState + "]" + (context.Error != null ? " error [" + context.Error.GetType().Name + "]" : "") + ":", context.Error);
      }

      // remove and dispose the discarded context
      ContextClose(context);
    }

    private TransmissionStatusCode TranslateExceptionToTransmissionStatusCode(Exception error)
    {
      // note: keep custom error translations here

      if (error is RouteUnavailableException)
        return (TransmissionStatusCode.RouteUnavailable);
      if (error is NotSupportedException)
        return (TransmissionStatusCode.RequestNotSupported);

      // default failure condition
      return (TransmissionStatusCode.UnspecifiedFailure);
    }

    private void ContextClose(MessageContext context)
    {
      // remove from collection
      lock (_contexts)
        if (_contexts.Remove(context) == true)
          Trace(ShowContext, "M4044-05: uuuuu " + context);

      // dispose
      context.Dispose();
    }


    // used by context functions to determine its controller behavior
    private bool IsStatusResponse(Message message)
    {
      // Only responses count, so a request-side status message that fails still gets a status
      // reply.
      return (message.IsResponse && (message is TransmissionStatusMessage || message is ServiceStatusMessage));
    }

    // derived may want to redefine as information may help determine origin
    private void SendTransmissionStatus(Message original, TransmissionStatusCode code, string reasontext = null)
    {
      Message message = NetworkMessageFactory.CreateTransmissionStatusMessage(this, original, code, reasontext, 0L);
      Dispatch(message);
    }
    #endregion


    #region methods - diagnostics helpers

    // derived types may override to return specialized connection semantics
    protected virtual IEnumerable<AdapterData> AdapterBindingQuery(BindScope scope)
    {
      switch (scope)
      {
        case BindScope.Local:
          {
            // expose local endpoints only
            yield return (new AdapterData() { AdapterAddress = LocalAddress, PhysicalEndpoints = GetListenerEndpoints().ToList(), NetworkName = LocalAddress.NetworkName, IsLocal = true });
            break;
          }

        case BindScope.Default:
          {
            // expose public endpoints otherwise
            List<string> endpoints = GetPublicEndpoints().ToList();

            // skip if no public endpoints are configured on the server
            if ((endpoints != null) && endpoints.Any())
            {
              yield return (new AdapterData() { AdapterAddress = LocalAddress, PhysicalEndpoints = endpoints, NetworkName = LocalAddress.NetworkName, IsLocal = true });
            }
            break;
          }

        default: throw (new NotSupportedException("R4029-03: adapter binding scope " + scope + " was not supported."));
      }
    }

    /// <summary>
    /// Returns the collection of listener endpoints.
    /// </summary>
    /// <returns></returns>
    protected virtual IEnumerable<string> GetListenerEndpoints()
    {
      yield break;
    }

    /// <summary>
    /// Returns the collection of accessible endpoints.
    /// </summary>
    /// <returns></returns>
    protected virtual IEnumerable<string> GetPublicEndpoints()
    {
      yield break;
    }
    #endregion


    #region methods - diagnostics

    /// <summary>
    /// Invoked periodically on the adapter.
    /// </summary>
    protected virtual void OnTick()
    {
      // timeout send operations that have suspended at route wait
      DateTime now = DateTime.UtcNow;
      // The expired set is copied out under the _contexts lock so the lock is released before
      // contexts are failed and requeued.
      List<MessageContext> expired;
      lock (_contexts)
      {
        // A context expires once its own RouteWaitTimeout in seconds has passed since its
        // timestamp, e.g. a timestamp of 10:00:00 with a timeout of 30 expires on the first tick
        // after 10:00:30. Only contexts in the Routing state are failed here; expired contexts in
        // any other state are left alone and are checked again on every tick.
        expired = _contexts.Where(c => c.Timestamp.AddSeconds(c.RouteWaitTimeout) < now).ToList();
      }

      foreach (MessageContext context in expired)
      {
        // route processing? time out exceeded
        switch (context.State)
        {
          case MPState.Routing:
            context.SetFailed(new RouteUnavailableException("E4046-04: timeout waiting for route (" + context.RouteWaitTimeout + ")."));
            QueueEvent(context);
            break;
        }
      }

      // invoke handler
      _tick?.Invoke(this, null);
      NRT.ExpireRoutes();
    }

    // controls periodic tick rout
    private void ScheduleTick(bool enable)
    {
      // The timer is one-shot (period Infinite) and is re-armed after each tick, so ticks never
      // overlap even if OnTick runs longer than PollInterval.
      _periodictimer.Change((enable == true) ? PollInterval : Timeout.Infinite, Timeout.Infinite);
    }
    #endregion


    #region fields

    private const int PollInterval = (1000);
    private readonly Lazy<NetworkRoutingTable> _adaptermap;
    private readonly HashSet<MessageContext> _contexts;
    private readonly HashSet<MessageContext> _routewaiters;
    private readonly WaitableEventQueue<WaitableEvent> _readywaiters;
    private readonly WaitableEventQueue<WaitableEvent> _stopwaiters;
    private readonly object _syncroot = new object();
    private ISecurityProvider _explicitsecurity;
    private readonly Timer _periodictimer;
    #endregion


    #region nested types

    /// <summary>
    /// Implements the ready state. The object allows messaging over the network.
    /// </summary>
    protected sealed class Ready : StateBase
    {
    }

    /// <summary>
    /// Implements the stopping state. The object has stopped listening for incoming connections and waits for remaining connections to close.
    /// </summary>
    protected sealed class Stopping : StateBase
    {
    }

    /// <summary>
    /// Serves as the base class for network events that carry a network message.
    /// </summary>
    protected abstract class MessageEvent : EventBase
    {
      public MessageEvent(Message message)
      {
        Message = message;
      }

      public Message Message
      {
        get;
      }
    }


    /// <summary>
    /// Serves as the event notification class to a network adapter to start.
    /// </summary>
    protected class StartEvent : WaitableEventTaskBase<int>
    {
    }


    /// <summary>
    /// Serves as the event notification class to bind a resource to a network adapter.
    /// </summary>
    protected class BindEvent : WaitableEventTaskBase<int>
    {
      public BindEvent(object argument, BindAction action)
      {
        Argument = argument;
        Action = action;
      }

      public BindAction Action  
      { 
        get; 
      }

      public object Argument
      {
        get; 
      }
    }

    /// <summary>
    /// Serves as the event notification class for outgoing messages.
    /// </summary>
    protected class DispatchEvent : MessageEvent
    {
      public DispatchEvent(Message message, object source) : 
        base(message)
      {
        Source = source;
      }

      public object Source
      {
        get;
      }
    }

    /// <summary>
    /// Serves as the event class responsible for message context removal.
    /// </summary>
    private class DiscardEvent : MessageEvent
    {
      public DiscardEvent(MessageContext context) : base(context.Message)
      {
        Context = context;
      }

      public MessageContext Context
      {
        get;
      }

      public Exception Error
      {
        get { return (Context.Error); }
      }
    }

    private class ReportEvent : EventBase
    {
      public ReportEvent(object subject)
      {
        Subject = subject;
      }

      public object Subject
      {
        get;
      }

      public override string ToString()
      {
        return (base.ToString() + "(" + Subject + ")");
      }
    }

    private class RoutingEvent : EventBase
    {
      public object Sender;

      public RoutingEvent(object sender)
      {
        Sender = sender;
      }

      public override string ToString()
      {
        return (base.ToString() + "(" + Sender + ")");
      }
    }

    private class SecurityEvent : WaitableEventBase
    {
      public SecurityEvent(ISecurityProvider provider)
      {
        Provider = provider;
      }

      public ISecurityProvider Provider
      {
        get;
      }
    }

    private class AdapterBindingQueryEvent : WaitableEventBase
    {
      public AdapterBindingQueryEvent(BindScope scope)
      {
        Scope = scope;
      }

      public BindScope Scope // set on call
      {
        get;
      }

      public IEnumerable<AdapterData> Result; // set on completion
    }

    private class TickEvent : EventBase
    {
    }

    /// <summary>
    /// Serves as the event notification for a network adapter to stop.
    /// </summary>
    private class StopEvent : WaitableEventTaskBase<int>
    {
    }

    /// <summary>
    /// Serves as the event signalling a completed shutdown procedure.
    /// </summary>
    private class StoppedEvent : EventBase
    {
    }

    #endregion
  }
}

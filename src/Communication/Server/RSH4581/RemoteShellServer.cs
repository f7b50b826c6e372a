using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;


namespace Communication.Server.RSH4581
{
    using Common;

    using Communication.Server.RSH4581.Abstract;

    /// <summary>
    /// Event-driven TCP listener; every state change and session-set update runs through queued
    /// events, so Sessions is only touched from handlers and needs no lock.
    /// </summary>
    public class RemoteShellServer : RemoteShellStatefulObject
    {
        public System.Net.IPAddress LocalAddress { get; set; }
        public int LocalPort { get; set; }

        public TcpListener Listener;
        internal System.Collections.Generic.HashSet<RemoteShellSession> Sessions;

        /// <summary>
        /// Invoked lazily by each session on its first command; a null factory makes that session
        /// fail rather than the server.
        /// </summary>
        public Func<RemoteShellClientInfo, IShellService> ServiceFactory { get; set; }

        /**
        ** PUBLIC INTERFACE
        **/

        public RemoteShellServer()
        {
            Sessions = new System.Collections.Generic.HashSet<RemoteShellSession>();

            LocalAddress = IPAddress.Any;
            // Defaults apply only if not changed before Start, since ProcessStart reads them once
            // when creating the listener.
            LocalPort = 8143;

            AddHandler<StartEvent>(ProcessStart);
            AddHandler<AcceptEvent>(ProcessAccept);
            AddHandler<SessionClosedEvent>(ProcessSessionClosed);
            AddHandler<RemoteShellStatefulObject.ErrorEvent>(ProcessError);
            AddHandler<StopEvent>(ProcessStop);
        }
        protected override void Dispose(bool disposing)
        {
            // Disposal is queued as a StopEvent so shutdown is ordered after any events already
            // pending.
            this.QueueEvent(new StopEvent());
        }
        /// <summary>
        /// The returned task completes after the listener is bound, or faults with the bind error,
        /// because ProcessStart passes any exception to Complete.
        /// </summary>
        public Task Start() => this.QueueEvent(new StartEvent()).Task;

        /**
        ** INTERNAL INTERFACE
        **/
        internal void ReportSessionClosed(RemoteShellSession session)
        {
            this.QueueEvent(new SessionClosedEvent(session));
        }

        /**
        ** EVENT HANDLERS
        **/

        //http://stackoverflow.com/questions/16044982/wait-for-shutdown-complete-for-event-driven-tcpclient
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);
            // Accepting begins only once Running is entered, so no client is accepted before the
            // listener exists.
            if (snew is Running)
            {
                AcceptBegin();
            }
        }

        private void ProcessStop(StopEvent e)
        {
            if (!(State is Final))
            {
                SetState(new Final());
                Listener?.Stop();
            }
            else
            { ReportUnhandledEvent(e); }
        }

        private void ProcessStart(StartEvent e)
        {
            Exception error = null;

            try
            {
                // A second Start is reported as unhandled and still completes its task without
                // error.
                if (State is Initial)
                {
                    Listener = new TcpListener(LocalAddress, LocalPort);
                    Listener.Start();

                    Log.CreateInformation()
                        .WithHeader("M4581-22: RSH listening on " + LocalAddress + ":" + LocalPort + ".")
                        .Submit();

                    SetState(new Running());
                }
                else
                { ReportUnhandledEvent(e); }
            }
            catch (Exception ex)
            { error = ex; }


            // Always completes the waitable event, including on failure, so a caller awaiting
            // Start never hangs.
            e.Complete(error);
        }

        private void ProcessAccept(AcceptEvent e)
        {
            if (State is Running)
            {
                // The session starts reading on its own, so it is live before being added to the
                // set.
                RemoteShellSession session = new RemoteShellSession(this, e.Client);

                Sessions.Add(session);

                // Only one accept is outstanding at a time; the next is posted after this client
                // is registered.
                AcceptBegin();
            }
            else
            {
                // Clients accepted after leaving Running are closed at once so their sockets do
                // not leak.
                e.Client.Dispose();

                ReportUnhandledEvent(e);
            }
        }

        private void ProcessSessionClosed(SessionClosedEvent e)
        {
            // Remove before Dispose so the reported count excludes the closing session.
            Sessions.Remove(e.Session);

            e.Session.Dispose();

            Trace(true, "M4581-28: {0} session(s) active.", Sessions.Count);
        }

        private void ProcessError(ErrorEvent e)
        {
            // Final and Failed are terminal; later errors are ignored rather than overwriting the
            // first.
            if (!(State is Final) && !(State is Failed))
            { SetState(new Failed(e.Error)); }
        }

        /// <summary>
        /// Async void, so every exception is caught here: a failed accept while running goes to
        /// ProcessError; the one a stopped listener gives ends accepting.
        /// </summary>
        private async void AcceptBegin()
        {
            TcpClient client;
            try
            {
                client = await Listener.AcceptTcpClientAsync();
            }
            catch (Exception ex)
            {
                if (State is Running) this.QueueEvent(new ErrorEvent(ex));
                return;
            }

            this.QueueEvent(new AcceptEvent(client));
        }

        private class StartEvent : Common.Stateful.StatefulObject.WaitableEventTaskBase<Int32>
        {
        }
        private class StopEvent : Common.Stateful.StatefulObject.EventBase
        {
        }

        private class AcceptEvent : Common.Stateful.StatefulObject.EventBase
        {
            public System.Net.Sockets.TcpClient Client { get; }

            public AcceptEvent(System.Net.Sockets.TcpClient client)
            {
                this.Client = client;
            }
        }

        private class SessionClosedEvent : Common.Stateful.StatefulObject.EventBase
        {
            public RemoteShellSession Session { get; }

            public SessionClosedEvent(RemoteShellSession session)
            { Session = session; }
        }
    }
}

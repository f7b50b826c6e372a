/*
 * Hosts the chat application's shell as a process-wide singleton, driven by a state machine that
 * handles queued events. Initialize sets up tracing, the object factory, logging, log forwarding
 * and the service-point callback, and Start then queues a StartEvent that moves Initial to
 * Starting, which builds and runs the shell on a worker task. The worker answers with
 * ShellReadyEvent, which moves to Configuring, or with ErrorEvent, which moves to Failed. The
 * shell's first client status report then moves Configuring to Running and starts repository
 * connections. Dispose queues a DisposeEvent that passes through Disposing and cleanup to Final,
 * where pending dispose waits are completed, and every state entry raises StateChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using DORLERIA.Shell;
using Common;
using Common.Logging;
using Common.Stateful;
using Newtonsoft.Json;

namespace Applications.Chat.App;

internal class CUBE4490Program : StatefulObject, INotifyPropertyChanged
{
    /// <summary>
    /// Lazy creation runs the private constructor once, on first access to Instance, so the
    /// handlers and default parameters exist before any caller can queue events.
    /// </summary>
    static readonly System.Lazy<CUBE4490Program> _instance = new(() => new CUBE4490Program());
    public static CUBE4490Program Instance => _instance.Value;
        
    public event EventHandler NavigateBack;

    public event EventHandler StateChanged;

    public event PropertyChangedEventHandler PropertyChanged;

    static readonly HashSet<string> _acceptedcertificates = new ();

    protected bool ShowNetwork => ClassTrace.IsTraceEnabled(typeof(CubeMauiNetworkTraceFlag));
    
    /// <summary>
    /// This is read only inside RunShell, so it must be set before Start to affect the shell.
    /// </summary>
    public bool EnableServerCertficate { set; get; }

    public bool IsConfiguring => this.State is Configuring;

    public bool IsRunning => this.State is Running;

    public ApplicationParameters Parameters { get; }

    public DORLERIA.Shell.DORLERIAShellProgram Shell { get; private set; }

    public string LogServer => Parameters.LogServer;

    public string Location => Shell?.Server?.Location;

    /// <summary>
    /// This holds the DisposeEvent that began disposal until Final is entered, where the whole
    /// queue is completed so a blocked Dispose call can return.
    /// </summary>
    readonly WaitableEventQueue<DisposeEvent> _disposewaiters;

    static void TraceNetworkConfiguration()
    {
        var interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

        System.Text.StringBuilder b = new();

        b.AppendLine("M4470-03: network configuration:");

        foreach (var i in interfaces)
        {
            b.AppendLine($"M4470-03: adapter {i.Id} {i.Name}:");

            var p = i.GetIPProperties();

            foreach (var a in p.UnicastAddresses)
            {
                b.AppendLine($"- {a.Address}");
            }
        }

        // All adapters go out as one log entry with the built text as data, instead of one trace
        // line per address as in InitializeNetwork.
        Log.Create(LogSeverity.pimp)
            .WithHeader("M4582-07: CUBE4490 client host startup information:")
            .WithData(b)
            .Submit();
    }

    private CUBE4490Program()
    {
        this.Parameters = GetDefaultParameters();

        this._disposewaiters = new WaitableEventQueue<DisposeEvent>();

        // Each event type maps to one handler, and every handler checks the current state itself,
        // reporting events that arrive in the wrong state instead of acting on them.
        this.AddHandler<StartEvent>(this.ProcessStart);

        this.AddHandler<ShellReadyEvent>(this.ProcessShellReady);

        this.AddHandler<ClientStatusEvent>(this.ProcessClientStatus);

        this.AddHandler<CleanupCompleteEvent>(this.ProcessCleanupComplete);

        this.AddHandler<DisposeEvent>(this.ProcessDispose);

        this.AddHandler<ErrorEvent>(this.ProcessError);

        this.NavigateToSplashScreen();
    }

    static ApplicationParameters GetDefaultParameters()
    {
        ApplicationParameters result;

        string serverclass;
        string aresname;

        var asm = typeof(DORLERIA.Shell.DORLERIAShellProgram).Assembly;

        serverclass = "Applications.Chat.ChatServer"; 

        // The resource name is built from the shell assembly's simple name, so an assembly named
        // Shell yields "res4476:Shell:application.chat.ui.zip".
        aresname = $"res4476:{asm.GetName().Name}:application.chat.ui.zip";

        result = new ApplicationParameters();

        result.ApplicationSource = aresname;

        result.ApplicationMountPath = "applications/chat";

        result.ServerClass = serverclass;

        result.ServerAddress = "127.0.0.1";

        result.ServerPort = "11901";

        return result;
    }

    protected override bool ShowEvents => true;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // QueueEvent returns a waiter for the DisposeEvent, which is completed either directly
            // by ProcessDispose or later when Final is entered.
            var waiter = this.QueueEvent(new DisposeEvent());

            // The wait is skipped when IsProcessing is set, so Dispose then returns without
            // blocking on its own event.
            if (!this.IsProcessing)
                waiter.Wait();
        }
    }

    public void Initialize()
    {
        // The order matters: InitializeLog sets the default context's severity and application
        // name before InitializeLogForwarding attaches a forwarder to that same context and logs
        // through it.
        this.InitializeNetwork();
        this.InitializeObjectFactory();
        this.InitializeLog();
        this.InitializeLogForwarding();
        this.InitializeServicePoint();
    }

    public void Start()
    {
        this.QueueEvent(new StartEvent());
    }

    public void Navigate(string command)
    {
        this.Trace(true,$"U4707-07: @Navigate {command} ...");

        switch (command)
        {
            case "back":
                {
                    // The event is raised with null arguments, and nothing is raised when no
                    // handler is attached.
                    this.NavigateBack?.Invoke(this, null);
                }
                break;

            default:
                {
                    this.Warning(true,$"U4707-07: @Navigate {command} was not supported.");
                }
                break;
        }
    }

    void InitializeNetwork()
    {
        // The outer check avoids enumerating adapters at all when the network trace flag is off.
        if (this.ShowNetwork)
        {
            var interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

            foreach (var i in interfaces)
            {
                this.Trace(ShowNetwork, $"M4470-03: platform adapter {i.Id} {i.Name} STATUS");

                var p = i.GetIPProperties();

                foreach (var a in p.UnicastAddresses)
                {
                    this.Trace(ShowNetwork, $"- {a.Address}");
                }
            }
        }
    }

    void InitializeObjectFactory()
    {
        var objasm = typeof(Common.Log).Assembly;

        Common.CommonAssemblyManager.Instance.PredefinedAssemblies = new System.Reflection.Assembly[]
        {
            this.GetType().Assembly,
            objasm,
        };
    }

    void InitializeLog()
    {
        Log.DefaultMinimumSeverity = LogSeverity.debug;

        Common.Logging.LogContext.Default.MinimumSeverity = LogSeverity.debug;

        Common.Logging.LogContext.Default.Application = "CUBE4490";
    }

    void InitializeLogForwarding()
    {
        // Forwarding is set up only when a log server is configured, and any failure is logged and
        // swallowed so startup continues without forwarding.
        if (this.LogServer != null)
        {
            try
            {
                LogContext cx;
                HttpLogMessageForwarder t;

                cx = LogContext.Default;

                t = new HttpLogMessageForwarder(LogServer);

                cx.AddFollower(t);

                Log.Debug("R4474-13: log forwarding to {0} enabled.", LogServer);

                // This runs after the follower is added, so the adapter summary is also sent to
                // the log server.
                TraceNetworkConfiguration();
            }
            catch (Exception e)
            {
                Log.CreateError()
                    .WithHeader("E4474-12: network log setup error:")
                    .WithData(e)
                    .Submit();
            }
        }
    }

    protected override void OnEnterState(StatefulObject.StateBase snew)
    {
        base.OnEnterState(snew);

        if (snew is Starting)
        {
            // The shell runs on a worker task so entering Starting returns at once, and the worker
            // reports back only through queued events.
            Task.Factory.StartNew(this.RunShell);
        }
        else if (snew is Configuring)
        {
            // Shell is assigned in RunShell before ShellReadyEvent is queued, so it is set when
            // Configuring is entered.
            this.SetSourceUrl(this.Shell.Server.Location);
        }
        else if (snew is Running running)
        {
        }
        else if (snew is Disposing)
        {
            this.Cleanup();
        }
        else if (snew is Failed failed)
        {
            this.NavigateToErrorPage(failed.Error);
        }
        else if (snew is Final)
        {
            this._disposewaiters.Complete();
        }

        // This fires after the state's own action, so for Disposing the cleanup event has already
        // been queued when listeners run.
        this.StateChanged?.Invoke(this, null);
    }

    void ProcessStart(StartEvent e)
    {
        if (this.State is Initial)
        {
            this.SetState(new Starting());
        }
        else
        {
            this.ReportUnhandledEvent(e);
        }
    }

    void ProcessShellReady(ShellReadyEvent e)
    {
        if (this.State is Starting starting)
        {
            this.Trace(true,$"M4577-09: using shell [{e.Shell}] ...");

            this.SetState(new Configuring());
        }
        else
        {
            this.ReportUnhandledEvent(e);
        }
    }

    void ProcessClientStatus(ClientStatusEvent e)
    {
        if (this.State is Configuring configuring)
        {
            // Running is set before the connection task starts, so a status report that arrives
            // later falls into the empty Running branch and starts no second round of connections.
            this.SetState(new Running());

            this.ConnectRepositories()
                .ContinueWith(t =>
                {
                    // A failed task's Exception is an AggregateException, so the warning shows its
                    // message rather than the inner one.
                    var error = t.Exception;

                    if (error != null)
                    {
                        this.Warning(true,$"W4579-07: repository connecting failed: {error.Message}",
                            error);
                    }
                    else
                    {
                        this.Trace(true,$"M4579-08: repository connecting completed.");
                    }
                });
        }
        else if (this.State is Running)
        {
        }
        else
        {
            this.ReportUnhandledEvent(e);
        }
    }

    void ProcessCleanupComplete(CleanupCompleteEvent e)
    {
        if (this.State is Disposing)
        {
            this.SetState(new Final());
        }
        else
        {
            this.ReportUnhandledEvent(e);
        }
    }

    void ProcessDispose(DisposeEvent e)
    {
        // A repeated Dispose during or after disposal is completed at once, so its caller does not
        // wait for a state change that has already started.
        if (this.State is Disposing)
        {
            this.ReportUnhandledEvent(e);

            e.Complete();
        }
        else if (this.State is Final)
        {
            this.ReportUnhandledEvent(e);

            e.Complete();
        }
        else
        {
            // The first DisposeEvent is parked in the queue and completed only on entry to Final,
            // after the shell has been disposed.
            this._disposewaiters.Enqueue(e);

            this.SetState(new Disposing());
        }
    }

    void ProcessError(ErrorEvent e)
    {
        // An error moves any state except Failed to Failed, including Disposing or Final, and a
        // second error while already Failed is only reported.
        if (!(this.State is Failed))
        {
            this.SetState(new Failed(e.Error));
        }
        else
        {
            this.ReportUnhandledEvent(e);
        }
    }

    void InitializeServicePoint()
    {
        System.Net.ServicePointManager.ServerCertificateValidationCallback += this.CertificateCheck;
    }

    bool CertificateCheck(
        object sender, 
        System.Security.Cryptography.X509Certificates.X509Certificate certificate, 
        System.Security.Cryptography.X509Certificates.X509Chain chain, 
        System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
        lock (_acceptedcertificates)
        {
            string sctext;

            sctext = certificate.GetCertHashString();

            if (_acceptedcertificates.Add(sctext))
            {
                this.Warning(true, $"W4498-07: MAUI accept certificate {certificate.Subject.Quote()} ({sctext}).");
            }
        }

        return true;
    }

    private void RunShell()
    {
        try
        {
            // Shell is assigned before the run command, so if the run throws, Shell still points
            // at the partly set-up instance that Cleanup later disposes.
            this.Shell = new();

            this.Shell.Verbose = true;
                
            this.Shell.CertificateValidator.AcceptAll = true;
                
            if (this.EnableServerCertficate)
            {
                var cert = this.GetLocalhostCertificate();

                this.Shell.ServerCertificate = cert;

                this.Trace(true, $"M4498-06: localhost certificate {this.Shell.ServerCertificate.GetCertHashString()}",
                    new z<string, string>(cert.Subject, cert.GetCertHashString())
                        .ToDebugString());
            }

            // Parameters are copied into the shell's command-line settings before RunCmdl so the
            // run uses them.
            this.Shell.CommandLineParameters.ProjectDirectory = this.Parameters.ProjectDirectory;
            this.Shell.CommandLineParameters.ApplicationMountPath = this.Parameters.ApplicationMountPath;

            this.Shell.CommandLineParameters.ServerClass = this.Parameters.ServerClass;
            this.Shell.CommandLineParameters.ServerAddress = this.Parameters.ServerAddress;
            this.Shell.CommandLineParameters.ServerPort = this.Parameters.ServerPort;

            var result = this.Shell.RunCmdl("-v --background -a chat --rsh");

            this.Trace(true,LogSeverity.highlight,$"M5049-05: DORLERIA shell Run() => {result}.");

            // Trace flags are applied after the shell runs; for example "net;io" executes "trace
            // net" and then "trace io".
            foreach (var flag in this.SplitSeparatedList(this.Parameters.TraceFlags))
            {
                this.Shell.Execute($"trace {flag}");
            }

            // Status reports are subscribed only when the workspace implements this interface, and
            // without them no ClientStatusEvent arrives and the host stays in Configuring.
            if (this.Shell.Workspace is DORLERIA.Collections.Abstract.ICollectionManagerClients clients)
            {
                clients.ClientStatusReported += this.OnClientStatusReported;
            }

            this.QueueEvent(new ShellReadyEvent(this.Shell));
        }
        catch (Exception e)
        {
            this.Warning(true,$"W4577-05: application host initialization error: {e.Message}",
                e);

            // Turning the exception into an ErrorEvent moves the state machine to Failed, instead
            // of the error staying only inside the worker task.
            this.QueueEvent(new ErrorEvent(e));
        }
        finally
        {
        }
    }

    private void OnClientStatusReported(object sender, DORLERIA.Collections.Abstract.ClientStatusEventArgs args)
    {
        // Wrapping the report in an event keeps the state change inside the event handlers rather
        // than in the shell's callback.
        this.QueueEvent(new ClientStatusEvent(args));
    }

    async Task ConnectRepositories()
    {
        var repolist = this.Parameters.Repository;

        if (repolist != null && !string.IsNullOrWhiteSpace(repolist))
        {
            // Each segment becomes one connect command in order, so "a;b" executes "connect a" and
            // then "connect b".
            foreach (var repository in repolist.Split(';'))
            {
                this.Trace(true,$"U4577-07: connecting to {repository.Quote()} ...");

                this.Shell.Execute($"connect {repository}");
            }
        }

        await Task.FromResult(0);
    }

    void SetSourceUrl(string location)
    {
        var loclocal = location;

        this.Trace(true,$"M4497-11: using [Source] {location.Quote()} ({loclocal}) ...");
    }

    void NavigateToSplashScreen()
    {
        this.Trace(true,$"R4577-03: @NavigateToSplashScreen ...");
    }

    void NavigateToErrorPage(Exception error)
    {
        error = error.PruneToSignificant();

        string html;

        using (var s = this.GetType().Assembly.GetResourceStream("ErrorScreen.html"))
        {
            using (var r = new StreamReader(s, System.Text.Encoding.UTF8))
            {
                html = r.ReadToEnd();
            }
        }

        html = new System.Text.RegularExpressions.Regex(@"\$\{(?<tag>\w+)\}")
            .Replace(html, m =>
            {
                var result = m.Value;

                var tag = m.Groups[1].Value;

                switch (tag)
                {
                    case "ErrorSummary":
                        result = error.ToSummaryString();
                        break;
                }

                return result;
            });
    }

    void TriggerPropertyChanged(string pname)
    {
        var handler = this.PropertyChanged;

        if (handler != null)
        {
        }
    }

    System.Security.Cryptography.X509Certificates.X509Certificate2 GetLocalhostCertificate()
    {
        System.Security.Cryptography.X509Certificates.X509Certificate2 result;

        result = this.GetCertificateFromResource("localhost_4475.pfx");

        this.Trace(true, $"M4576-03: using localhost certificate {result.Subject.Quote()}.");

        return result;
    }

    public System.Security.Cryptography.X509Certificates.X509Certificate2 GetCertificateFromResource(string resname)
    {
        System.Security.Cryptography.X509Certificates.X509Certificate2 result;

        // The certificate is read from an embedded resource of the assembly loaded by this name,
        // and loading throws when that assembly cannot be found.
        var asm = System.Reflection.Assembly.Load("quasadex.maui.core");

        using (var rs = asm.GetResourceStream(resname))
        {
            using (var ms = new MemoryStream())
            {
                // The resource stream is copied to memory because this X509Certificate2
                // constructor takes a byte array.
                rs.CopyTo(ms);

                result = new System.Security.Cryptography.X509Certificates.X509Certificate2(ms.ToArray(), "PFX_PASSWORD_PLACEHOLDER");
            }
        }

        return result;
    }

    /// <summary>
    /// This splits a separated list into an enumeration of all its separated elements.
    /// </summary>
    /// <param name="argument">
    /// This is a separated list of zero or more elements.
    /// </param>
    /// <returns>
    /// This returns an enumeration of zero or more elements the argument.
    /// </returns>
    IEnumerable<string> SplitSeparatedList(string argument)
    {
        IEnumerable<string> result;

        if (argument != null && !string.IsNullOrWhiteSpace(argument))
        {
            // Empty segments are dropped but surrounding spaces are kept, so "a;;b" yields "a" and
            // "b", while " a" stays " a"; null or whitespace-only input yields an empty array.
            result = argument.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
        }
        else
        {
            result = new string [0];
        }

        return result;
    }

    void Cleanup()
    {
        // The shell owns the chat server and the remote shell: disposing it stops both, so no
        // listener or thread outlives the host.
        this.Shell?.Dispose();

        // Queueing this event lets ProcessCleanupComplete move Disposing to Final after the shell
        // has been disposed.
        this.QueueEvent(new CleanupCompleteEvent());
    }

    class Starting : StateBase
    {
    }

    class Configuring : StateBase
    {
    }

    class Running : StateBase
    {
    }

    class Disposing : StateBase
    {
    }

    /// <summary>
    /// The exception is stored so that entering Failed can pass it to NavigateToErrorPage.
    /// </summary>
    class Failed : StateBase
    {
        public Exception Error { get; }

        public Failed(Exception error)
        {
            this.Error = error;
        }
    }

    class StartEvent : EventBase
    {
    }

    class ShellReadyEvent : EventBase
    {
        public DORLERIA.Shell.DORLERIAShellProgram Shell { get; }

        public ShellReadyEvent(DORLERIA.Shell.DORLERIAShellProgram shell)
        {
            this.Shell = shell;
        }
    }

    class ClientStatusEvent : EventBase
    {
        public DORLERIA.Collections.Abstract.ClientStatusEventArgs Arguments { get; }

        public ClientStatusEvent(DORLERIA.Collections.Abstract.ClientStatusEventArgs args)
        {
            this.Arguments = args;
        }
    }

    class ErrorEvent : EventBase
    {
        public readonly Exception Error;

        public ErrorEvent(Exception error)
        {
            this.Error = error;
        }
    }

    /// <summary>
    /// This event is waitable, unlike the others, so Dispose can block until the event is
    /// completed.
    /// </summary>
    class DisposeEvent : WaitableEventTaskBase<int>
    {
    }

    class CleanupCompleteEvent : EventBase
    {
    }
}

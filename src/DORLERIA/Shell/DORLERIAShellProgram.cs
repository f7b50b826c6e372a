using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

using Common;
using Communication.Server.RSH4581;

using DORLERIA.Collections;
using DORLERIA.Configuration;
using DORLERIA.Security;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Commands;
using DORLERIA.Shell.Data;
using DORLERIA.Shell.Model;
using DORLERIA.Web.DAV;

using SOLDATRA;

namespace DORLERIA.Shell
{
    /// <summary>
    /// The DORLERIA shell: parses its command line (-v, --background, -a application, --rsh), sets
    /// up the workspace, mounts the application, starts the application server named in its
    /// parameters and the remote shell, and runs shell commands (src/DORLERIA/Shell/Model) typed on
    /// the console, sent by the remote shell or given by the host.
    /// </summary>
    public class DORLERIAShellProgram : IDisposable
    {
        #region Instance

        private readonly PfxProtectionService _protection;

        private readonly Lazy<DORLERIAWorkspace> _workspace;

        private readonly DisposalContext _disposal;

        #endregion

        #region Properties

        public bool Verbose { get; set; }

        /// <summary>
        /// Validates the certificates the workspace meets; the host sets AcceptAll before RunCmdl.
        /// </summary>
        public PfxCertificateValidator CertificateValidator => _protection.Validator;

        /// <summary>
        /// Certificate handed to the application server; null serves plain HTTP.
        /// </summary>
        public X509Certificate2 ServerCertificate { get; set; }

        /// <summary>
        /// Parameters set before RunCmdl; the command line adds to them.
        /// </summary>
        public CommandLineParameters CommandLineParameters { get; }

        /// <summary>
        /// The parameters the last RunCmdl ran with; null before.
        /// </summary>
        public CommandLineParameters ActualParameters { get; private set; }

        public string ContainerLocation => DORLERIAConfiguration.ContainerLocation;

        /// <summary>
        /// Status of the database library once its detection has ended; null before or when it is
        /// not loaded.
        /// </summary>
        public LibraryStatus LIBDBStatus
        {
            get
            {
                var status = LibraryInstaller.Status;
                return status.Status == TaskStatus.RanToCompletion ? status.Result : null;
            }
        }

        public IRepositoryLocator DefaultRepository { get; set; }

        /// <summary>
        /// The workspace every command and the application server work on.
        /// </summary>
        public DORLERIAWorkspace Workspace => _workspace.Value;

        public bool IsWorkspaceCreated => _workspace.IsValueCreated;

        /// <summary>
        /// The started application server; null until RunCmdl starts one.
        /// </summary>
        public AONDAVWebServer Server { get; private set; }

        /// <summary>
        /// The remote shell started by --rsh; null otherwise.
        /// </summary>
        public RemoteShellServer RemoteShell { get; private set; }

        #endregion

        #region Constructors

        public DORLERIAShellProgram()
        {
            _protection = new PfxProtectionService();
            _workspace = new Lazy<DORLERIAWorkspace>(ValidateWorkspace);
            _disposal = new DisposalContext(true);
            CommandLineParameters = new CommandLineParameters();
        }

        #endregion

        #region Methods

        public override string ToString() => GetType().Name;

        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        private DORLERIAWorkspace ValidateWorkspace()
        {
            Trace(Verbose, "M5049-01: creating workspace ...");
            var result = new DORLERIAWorkspace();
            result.Protection = _protection;
            _disposal.AddDisposal(result);
            return result;
        }

        /// <summary>
        /// Parses the options, starts what they ask for and runs what is left over as a shell
        /// command. With --background it returns after start-up; otherwise it runs the console
        /// loop until the session ends.
        /// </summary>
        /// <returns>The actual parameters of the run.</returns>
        public CommandLineParameters RunCmdl(string commandline)
        {
            var p = CommandLineParameters.Clone();
            var parser = new VersatileCommandLineParser()
                .WithOptionRule(0, a => p.Verbose = true, "-v", "--verbose")
                .WithOptionRule(0, a => p.Background = true, "--background")
                .WithOptionRule(1, a => p.Application = a[0], "-a", "--application")
                .WithOptionRule(0, a => p.RemoteShell = true, "--rsh");
            parser.StopAfterNonOption = true;

            var rest = parser.Parse(commandline);

            ActualParameters = p;
            Verbose |= p.Verbose;
            Trace(Verbose, "M5049-02: shell parameters:", p.ToDebugString());

            if (p.ProjectDirectory != null)
            {
                DORLERIAConfiguration.ProjectDirectory = p.ProjectDirectory;
            }

            // The workspace exists before anything is mounted or served.
            var workspace = Workspace;

            if (p.Application != null)
            {
                foreach (var command in new DORLERIAApplicationSetup().GetInstallCommands(p.Application, p.ApplicationMountPath))
                {
                    Execute(command);
                }
            }

            if (p.ServerClass != null)
            {
                StartServer(p);
                // A server in the background mounts the inventory as soon as a user and a repository are set.
                workspace.EnableAutoMount = p.Background;
            }

            if (p.RemoteShell)
            {
                StartRemoteShell(p);
            }

            if (!string.IsNullOrWhiteSpace(rest))
            {
                Execute(rest);
            }

            if (!p.Background)
            {
                RunInteractive();
            }

            return p;
        }

        /// <summary>
        /// Creates the server class on the workspace, binds it to the address and port of the
        /// parameters and starts it.
        /// </summary>
        private void StartServer(CommandLineParameters p)
        {
            var type = PartialTypeResolver.Resolve(p.ServerClass)
                ?? throw new ArgumentException($"E5049-03: server class {p.ServerClass.Quote()} was not found.");

            if (!typeof(AONDAVWebServer).IsAssignableFrom(type))
            {
                throw new ArgumentException($"E5049-04: server class {type.FullName.Quote()} is no {nameof(AONDAVWebServer)}.");
            }

            var server = (AONDAVWebServer)Activator.CreateInstance(type, (ICollectionManager)Workspace);
            _disposal.AddDisposal(server);

            server.Address = IPAddress.Parse(p.ServerAddress ?? "127.0.0.1");
            server.Port = int.Parse(p.ServerPort ?? DORLERIAConfiguration.ApplicationDefaultPort.ToString());
            if (ServerCertificate != null)
            {
                server.ServerCertificate = ServerCertificate;
            }

            server.Start();
            Server = server;

            Trace(Verbose, $"M5049-05: server {type.Name} running at {server.Location.Quote()}.");
        }

        /// <summary>
        /// Starts the remote shell; each of its sessions runs its lines as shell commands.
        /// </summary>
        private void StartRemoteShell(CommandLineParameters p)
        {
            var rsh = new RemoteShellServer();
            rsh.LocalAddress = IPAddress.Parse(p.RemoteShellAddress ?? "127.0.0.1");
            if (p.RemoteShellPort != null)
            {
                rsh.LocalPort = int.Parse(p.RemoteShellPort);
            }
            rsh.ServiceFactory = client => new DORLERIARemoteShellService(this);
            _disposal.AddDisposal(rsh);

            rsh.Start().Wait();
            RemoteShell = rsh;

            Trace(Verbose, $"M5049-06: remote shell listening on {rsh.LocalAddress}:{rsh.LocalPort}.");
        }

        /// <summary>
        /// Runs one command line in a session of its own; errors are thrown.
        /// </summary>
        public ShellCommandResult Execute(string command)
        {
            return Execute(new ShellCommandParameters { CommandText = command });
        }

        /// <summary>
        /// Runs one command line in a session of its own.
        /// </summary>
        public ShellCommandResult Execute(ShellCommandParameters p)
        {
            var environment = new ShellEnvironment(this) { WantsOutput = p.WantOutput };
            return environment.Execute(p);
        }

        /// <summary>
        /// The console loop: reads a line, runs it, until a command ends the session or the input
        /// ends.
        /// </summary>
        public void RunInteractive()
        {
            var environment = new ShellEnvironment(this) { IsInteractiveShell = true };
            string line;

            Console.Write("> ");
            while (!environment.WasTerminated && (line = Console.ReadLine()) != null)
            {
                var result = environment.Execute(new ShellCommandParameters { CommandText = line, NoThrow = true });
                if (result.Error != null)
                {
                    Console.Error.WriteLine(result.Error.Message);
                }
                if (!environment.WasTerminated)
                {
                    Console.Write("> ");
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _disposal.Dispose();
            }
        }

        #endregion
    }
}

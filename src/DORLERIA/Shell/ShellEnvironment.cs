using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

using Common;

using DORLERIA.FileSystems;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Commands;
using DORLERIA.Shell.Data;
using DORLERIA.Shell.Model;

using Security;
using Security.Context;
using Security.Interfaces.Passwords;

namespace DORLERIA.Shell
{
    /// <summary>
    /// One shell session: the <see cref="IInstructionContext"/> the commands of a console, a remote
    /// shell client or a host call run against. Security and repository are the workspace's, so
    /// every session of one shell shares them.
    /// </summary>
    internal class ShellEnvironment : IInstructionContext
    {
        #region Instance

        private readonly StringBuilder _output;

        #endregion

        #region Properties

        public DORLERIAShellProgram Parent { get; }

        public ICollectionManager Collections => Parent.Workspace;

        public ICertificateManager Certificates => Parent.Workspace.Certificates;

        public IAONProtectionService Protection => Parent.Workspace.Protection;

        public bool IsInteractiveShell { get; set; }

        public bool IsSilent => !IsInteractiveShell && !WantsOutput && !Parent.Verbose;

        public bool IsWorkspaceCreated => Parent.IsWorkspaceCreated;

        /// <summary>
        /// Output is gathered for the result instead of printed.
        /// </summary>
        public bool WantsOutput { get; set; }

        public bool WasTerminated { get; set; }

        #endregion

        #region Constructors

        public ShellEnvironment(DORLERIAShellProgram parent)
        {
            Parent = parent ?? throw new ArgumentNullException(nameof(parent));
            _output = new StringBuilder();
        }

        #endregion

        #region Methods

        public override string ToString() => GetType().Name;

        /// <summary>
        /// Parses (unless an instruction is given) and runs one command. An unknown command is an
        /// error. With NoThrow the error is returned, else thrown.
        /// </summary>
        public ShellCommandResult Execute(ShellCommandParameters p)
        {
            var result = new ShellCommandResult();
            WantsOutput = p.WantOutput;
            _output.Clear();

            try
            {
                var instruction = p.Instruction;
                if (instruction == null)
                {
                    instruction = new CommandParser().Parse(p.CommandText ?? "");
                    var command = new CommandTokenizer().Split(p.CommandText ?? "").FirstOrDefault()?.ToLower();
                    if (instruction is NoOperationModel && command != null && !CommandParser.CommandMap.ContainsKey(command))
                    {
                        throw new NotSupportedException("E4837-28: command " + command.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
                    }
                }
                instruction.ExecuteAsync(this).Wait();
            }
            catch (Exception e)
            {
                e = e.PruneToSignificant();
                if (!p.NoThrow)
                {
                    throw e.PreserveStackTrace();
                }
                result.Error = e;
            }

            result.Content = _output.ToString();
            result.SessionTerminated = WasTerminated;
            return result;
        }

        public IFileSystemProjector GetProjector(bool local = false, bool nothrow = false, string colluri = null, string mountpath = null)
        {
            IFileSystemProjector projector;

            if (local)
            {
                projector = new LocalFileSystemProjector(mountpath);
            }
            else if (colluri == null && mountpath == null)
            {
                projector = new DORLERIAWorkspaceProjector(Collections);
            }
            else if (nothrow)
            {
                projector = null;
            }
            else
            {
                throw new NotSupportedException("E5120-17: @GetProjector: unsupported parameters.");
            }

            return projector;
        }

        /// <summary>
        /// The replication of the inventory "@", the collection the shell's commands default to.
        /// </summary>
        public IFileSystemReplication GetReplication() => Collections.OpenCollection(new PathSpecModel("@").Segments, true)?.Replication;

        public IRepositoryLocator GetRepository(string uri = null, bool required = false)
        {
            IRepositoryLocator repository;

            if (uri == null)
            {
                repository = Parent.DefaultRepository ?? Parent.Workspace.DefaultRepository;
            }
            else
            {
                repository = RepositoryManager.Instance.GetRepositoryLocator(uri);
            }

            if (required && repository == null)
            {
                throw new ArgumentException("E4959-08: repository required.");
            }

            return repository;
        }

        public void SetRepository(IRepositoryLocator repository)
        {
            Parent.DefaultRepository = repository;
            Parent.Workspace.DefaultRepository = repository;
        }

        public ISecurityContext GetSecurity(string username = null, bool required = false)
        {
            ISecurityContext result;

            if (username == null)
            {
                result = Parent.Workspace.DefaultSecurity;
            }
            else
            {
                result = Certificates.LookupContext(username, false);
            }

            if (required && result == null)
            {
                throw new ArgumentException("E4959-07: security context required.");
            }

            return result;
        }

        /// <summary>
        /// Opens the credential file with its password and makes it the default security.
        /// </summary>
        public void SetSecurity(ShellSecurityParameters sp)
        {
            var cp = new CredentialParameters();
            cp.FileName = sp.FileName;
            cp.Password = sp.Password as IPasswordHandle ?? PasswordFactory.FromPlainText(sp.Password as string);
            var security = Certificates.RegisterContext(Protection.OpenCredential(cp));
            SetSecurity(security);
        }

        /// <summary>
        /// Null signs the default user out.
        /// </summary>
        public void SetSecurity(ISecurityContext security)
        {
            Parent.Workspace.DefaultSecurity = security;
        }

        /// <summary>
        /// Each flag names a trace flag or class, in full or by the end of its name.
        /// </summary>
        public void SetTraceFlags(bool enable, params string[] flags)
        {
            foreach (var flag in flags)
            {
                var type = PartialTypeResolver.Resolve(flag);
                if (type == null)
                {
                    throw new ArgumentException("E5049-07: trace flag " + flag.Quote() + " was not found.");
                }
                type.SetTrace(enable);
                Print("M5049-08: trace " + type.FullName + (enable ? " enabled." : " disabled."));
            }
        }

        /// <summary>
        /// Gathers the text for the result when output is wanted, writes it on the console in an
        /// interactive shell, and logs it otherwise.
        /// </summary>
        public void Print(string text, LogSeverity severity = LogSeverity.unspecified)
        {
            if (text == null)
            {
                return;
            }
            if (WantsOutput)
            {
                _output.AppendLine(text);
            }
            else if (IsInteractiveShell)
            {
                Console.WriteLine(text);
            }
            else if (!string.IsNullOrWhiteSpace(text))
            {
                Log.Create(severity == 0 ? LogSeverity.information : severity).WithHeader(text).Submit();
            }
        }

        /// <summary>
        /// The URI of a path: a file URI for local paths, the workspace projector's otherwise.
        /// </summary>
        public string GetURI(PathSpecModel pathspec)
        {
            if (pathspec.IsLocal)
            {
                return new Uri(Path.GetFullPath(pathspec.PathString)).AbsoluteUri;
            }
            return PathBuilder.CombineURL(new DORLERIAWorkspaceProjector(Collections).URI, pathspec.Segments.ToPath(), false);
        }

        public IRepositoryAccessContext GetRAC(ISecurityContext security = null)
        {
            return new SimpleRepositoryAccessContext(security ?? GetSecurity(null, true));
        }

        /// <summary>
        /// Reads a line from the console without echoing it.
        /// </summary>
        public string ReadPasswordFromConsole(string prompt = null)
        {
            var result = new StringBuilder();

            Console.Write(prompt ?? "? password:");
            for (var key = Console.ReadKey(true); key.Key != ConsoleKey.Enter; key = Console.ReadKey(true))
            {
                if (key.Key == ConsoleKey.Backspace)
                {
                    if (result.Length > 0)
                    {
                        result.Length--;
                    }
                }
                else
                {
                    result.Append(key.KeyChar);
                }
            }
            Console.WriteLine();

            return result.ToString();
        }

        #endregion
    }
}

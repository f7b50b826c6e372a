/*
 * A contract for shell instructions: each IInstruction runs asynchronously against an
 * IInstructionContext. The context supplies certificates, collections, protection, repositories,
 * security contexts, repository access, file-system projection and replication. It also covers
 * console output, password input and tracing, and carries flags describing the shell session.
 */
namespace DORLERIA.Shell.Abstract
{
    using DORLERIA.Repositories;
    using DORLERIA.Security;
    using DORLERIA.Shell.Data;
    using DORLERIA.Shell.Model;
    using DORLERIA.Streams;
    using DORLERIA.FileSystems;
    using Common;
    using System.Threading.Tasks;

    public interface IInstruction
    {
        Task ExecuteAsync(IInstructionContext ic);
    }

    public interface IInstructionContext
    {
        ICertificateManager Certificates { get; }
        ICollectionManager Collections { get; }
        bool IsInteractiveShell { get; }
        bool IsSilent { get; }
        bool IsWorkspaceCreated { get; }
        DORLERIAShellProgram Parent { get; }
        IAONProtectionService Protection { get; }
        bool WantsOutput { get; }
        /// <summary>
        /// Unlike the other flags, this one has a setter, so an instruction can change it while it
        /// runs.
        /// </summary>
        bool WasTerminated { get; set; }
        /// <summary>
        /// Every parameter is optional: local and nothrow default to false, and colluri and
        /// mountpath default to null.
        /// </summary>
        IFileSystemProjector GetProjector(bool local = false, bool nothrow = false, string colluri = null, string mountpath = null); 
        IFileSystemReplication GetReplication();
        IRepositoryLocator GetRepository(string uri = null, bool required = false);
        global::Security.Context.ISecurityContext GetSecurity(string username = null, bool required = false);
        void SetRepository(IRepositoryLocator repository);
        /// <summary>
        /// One overload takes shell security parameters, and the other takes an existing security
        /// context.
        /// </summary>
        void SetSecurity(ShellSecurityParameters sp);
        void SetSecurity(global::Security.Context.ISecurityContext security);
        void SetTraceFlags(bool enable, params string[] flags);
        void Print(string text, LogSeverity severity = LogSeverity.unspecified);
        string GetURI(PathSpecModel pathspec);
        IRepositoryAccessContext GetRAC(global::Security.Context.ISecurityContext security = null);
        string ReadPasswordFromConsole(string prompt = null);
    }
}

using System.Threading.Tasks;

using Communication.Server.RSH4581;

using DORLERIA.Shell.Data;

namespace DORLERIA.Shell
{
    /// <summary>
    /// The shell behind one remote shell session: runs each line the session receives as a shell
    /// command and answers with the command's output, or with its error.
    /// </summary>
    internal class DORLERIARemoteShellService : IShellService
    {
        #region Instance

        private readonly ShellEnvironment _environment;

        #endregion

        #region Constructors

        public DORLERIARemoteShellService(DORLERIAShellProgram shell)
        {
            _environment = new ShellEnvironment(shell);
        }

        #endregion

        #region IShellService

        public Task<RemoteShellResult> ExecuteCommand(string line)
        {
            return Task.Factory.StartNew(() =>
            {
                var r = _environment.Execute(new ShellCommandParameters { CommandText = line, NoThrow = true, WantOutput = true });
                return new RemoteShellResult
                {
                    Content = r.Error == null ? r.Content : r.Content + r.Error.Message + "\n",
                    SessionTerminated = r.SessionTerminated
                };
            });
        }

        #endregion
    }
}

using System.Threading.Tasks;

namespace Communication.Server.RSH4581
{
    /// <summary>
    /// The command interpreter behind one remote shell session: the session hands it each line it
    /// reads and writes the result's content back to the client.
    /// </summary>
    public interface IShellService
    {
        /// <summary>
        /// Runs one command line; the result says what to send back and whether the session ends.
        /// </summary>
        Task<RemoteShellResult> ExecuteCommand(string line);
    }
}

/*
 * Carries a shell reply's text and whether the session ended.
 */
namespace Communication.Server.RSH4581
{
    public class RemoteShellResult
    {
        public string Content;
        public bool SessionTerminated;
    }
}

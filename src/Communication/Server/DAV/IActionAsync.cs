using System.Threading.Tasks;

namespace Communication.Server.DAV
{
    /// <summary>
    /// A DAV action that runs asynchronously; the handler awaits it rather than calling Execute.
    /// </summary>
    public interface IActionAsync
    {
        Task<int> BeginExecute();
    }
}

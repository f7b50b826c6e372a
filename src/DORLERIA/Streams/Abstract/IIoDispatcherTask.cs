/*
 * A dispatchable unit exposing a dispatched flag, an IO flag and an IoContext, with Begin and with
 * SetComplete, which takes an exception.
 */
using DORLERIA.Streams.IO;

namespace DORLERIA.Streams.Abstract
{
    public interface IIoDispatcherTask
    {
        bool WasDispatched { get; set; }
        bool IsIO { get;  }
        IoContext CIO { get; set; }
        void Begin();
        void SetComplete(System.Exception error);
    }
}

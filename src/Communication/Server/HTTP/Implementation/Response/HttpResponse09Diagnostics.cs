using Common;

namespace Communication.Server.HTTP.Implementation.Response
{
    /// <summary>
    /// Traces the response header when header tracing is on.
    /// </summary>
    public abstract class HttpResponse09Diagnostics : HttpResponse02Header
    {
        protected override void TraceHeader(string header)
        {
            if (ShowHeaders) Log.CreateDebug().WithHeader("[{0,-30}] M4645-14: response {1}", this, Status).WithData(header).Submit();
        }
    }
}

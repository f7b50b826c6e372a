namespace BRIVOTEC.Diagnostics
{
    /// <summary>
    /// Trace flag to enable tracing of defect events not otherwise trapped.
    /// </summary>
    /// <seealso cref="NetworkTraceFlag" />
    public class ConnectionMonitorTraceFlag : NetworkTraceFlag
    {
    }
}

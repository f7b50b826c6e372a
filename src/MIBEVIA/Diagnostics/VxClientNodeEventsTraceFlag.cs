namespace MIBEVIA.Diagnostics
{
    /// <summary>
    /// Enables VxClientNodeEvents tracing.
    /// </summary>
    public class VxClientNodeEventsTraceFlag : MibeViaTraceFlag
    {
    }
}

namespace MIBEVIA.Diagnostics
{
    /// <summary>
    /// Enables VxAccountEvents tracing.
    /// </summary>
    public class VxAccountEventsTraceFlag : MibeViaTraceFlag
    {
    }
}

namespace MIBEVIA.Diagnostics
{
    /// <summary>
    /// Enables VxClientNodeIO tracing.
    /// </summary>
    public class VxClientNodeIOTraceFlag : MibeViaTraceFlag
    {
    }
}

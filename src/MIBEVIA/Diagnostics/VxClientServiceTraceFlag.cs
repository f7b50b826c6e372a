namespace MIBEVIA.Diagnostics
{
    /// <summary>
    /// Enables VxClientService tracing.
    /// </summary>
    public class VxClientServiceTraceFlag : MibeViaTraceFlag
    {
    }
}

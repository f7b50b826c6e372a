namespace MIBEVIA.Diagnostics
{
    /// <summary>
    /// Enables VxAccountVerbose tracing.
    /// </summary>
    public class VxAccountVerboseTraceFlag : MibeViaTraceFlag
    {
    }
}

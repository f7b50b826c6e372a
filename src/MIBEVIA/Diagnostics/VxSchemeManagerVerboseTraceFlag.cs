namespace MIBEVIA.Diagnostics
{
    /// <summary>
    /// Enables VxSchemeManagerVerbose tracing.
    /// </summary>
    public class VxSchemeManagerVerboseTraceFlag : MibeViaTraceFlag
    {
    }
}

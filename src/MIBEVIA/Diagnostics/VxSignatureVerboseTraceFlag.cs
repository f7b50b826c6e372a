namespace MIBEVIA.Diagnostics
{
    /// <summary>
    /// Enables VxSignatureVerbose tracing.
    /// </summary>
    public class VxSignatureVerboseTraceFlag : MibeViaTraceFlag
    {
    }
}

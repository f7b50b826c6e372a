namespace MIBEVIA.Diagnostics
{
    /// <summary>
    /// Enables VxSignatureCompute tracing.
    /// </summary>
    public class VxSignatureComputeTraceFlag : MibeViaTraceFlag
    {
    }
}

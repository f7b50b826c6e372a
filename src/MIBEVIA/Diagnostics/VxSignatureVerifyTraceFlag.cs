namespace MIBEVIA.Diagnostics
{
    /// <summary>
    /// Enables VxSignatureVerify tracing.
    /// </summary>
    public class VxSignatureVerifyTraceFlag : MibeViaTraceFlag
    {
    }
}

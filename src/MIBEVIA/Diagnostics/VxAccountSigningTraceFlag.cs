namespace MIBEVIA.Diagnostics
{
    /// <summary>
    /// Enables VxAccountSigning tracing.
    /// </summary>
    public class VxAccountSigningTraceFlag : MibeViaTraceFlag
    {
    }
}

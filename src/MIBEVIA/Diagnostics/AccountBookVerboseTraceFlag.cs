namespace MIBEVIA.Diagnostics
{
    /// <summary>
    /// Enables AccountBookVerbose tracing.
    /// </summary>
    public class AccountBookVerboseTraceFlag : MibeViaTraceFlag
    {
    }
}

namespace MIBEVIA.Diagnostics
{
    /// <summary>
    /// Enables AccountBookState tracing.
    /// </summary>
    public class AccountBookStateTraceFlag : MibeViaTraceFlag
    {
    }
}

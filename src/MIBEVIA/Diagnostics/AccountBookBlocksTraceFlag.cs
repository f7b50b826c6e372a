namespace MIBEVIA.Diagnostics
{
    /// <summary>
    /// Enables AccountBookBlocks tracing.
    /// </summary>
    public class AccountBookBlocksTraceFlag : MibeViaTraceFlag
    {
    }
}

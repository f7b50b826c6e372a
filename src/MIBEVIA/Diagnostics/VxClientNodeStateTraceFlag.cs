namespace MIBEVIA.Diagnostics
{
    /// <summary>
    /// Enables VxClientNodeState tracing.
    /// </summary>
    public class VxClientNodeStateTraceFlag : MibeViaTraceFlag
    {
    }
}

namespace MIBEVIA.Diagnostics
{
    /// <summary>
    /// Enables VxSchemeManagerEvents tracing.
    /// </summary>
    public class VxSchemeManagerEventsTraceFlag : MibeViaTraceFlag
    {
    }
}

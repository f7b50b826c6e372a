namespace MIBEVIA.Diagnostics
{
    /// <summary>
    /// Enables VxServiceMessage tracing.
    /// </summary>
    public class VxServiceMessageTraceFlag : MibeViaTraceFlag
    {
    }
}

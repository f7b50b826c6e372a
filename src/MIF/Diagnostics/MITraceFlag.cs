namespace MIF.Diagnostics
{
    /// <summary>
    /// Marker types only; each class serves as a key to turn one kind of trace on or off.
    /// </summary>
    public abstract class MITraceFlag
    {
    }

    public class MIComponentIOTraceFlag : MITraceFlag
    {
    }

    public class MIComponentVerboseTraceFlag : MITraceFlag
    {
    }

    public class MIProxyStateTraceFlag : MITraceFlag
    {
    }

    public class MIProxyEventsTraceFlag : MITraceFlag
    {
    }

    public class MINamedPipeProviderEventsTraceFlag : MITraceFlag
    {
    }

    public class MIDwsWebIOTraceFlag : MITraceFlag
    {
    }
}

namespace BRIVOTEC.Diagnostics
{
    /// <summary>
    /// Network adapter events trace flag intended to enable diagnostic tracing of events associated with a network implementation.
    /// </summary>
    public class NetworkAdapterEventsTraceFlag : NetworkAdapterTraceFlag
    {
    }

    /// <summary>
    /// Network adapter state trace flag intended to diagnose transport states.
    /// </summary>
    public class NetworkAdapterStateTraceFlag : NetworkAdapterTraceFlag
    {
    }

    /// <summary>
    /// Network adapter verbose trace flag intended to enable diagnostic tracing of verbose log activity.
    /// </summary>
    public class NetworkAdapterVerboseTraceFlag : NetworkAdapterTraceFlag
    {
    }

    /// <summary>
    /// Network adapter context trace flag intended to enable diagnostic logging for context processing of state machines.
    /// </summary>
    public class NetworkAdapterContextTraceFlag : NetworkAdapterTraceFlag
    {
    }

    /// <summary>
    /// Network adapter I/O trace flag intended to log transmission frames and frame processing diagnostics.
    /// </summary>
    public class NetworkAdapterIOTraceFlag : NetworkAdapterTraceFlag
    {
    }

    /// <summary>
    /// Network adapter I/O trace flag intended to log connecter and connection events.
    /// </summary>
    public class NetworkAdapterConnectionTraceFlag : NetworkAdapterTraceFlag
    {
    }

    /// <summary>
    /// Network adapter bind trace flag intended to log binding events.
    /// </summary>
    public class NetworkAdapterBindTraceFlag : NetworkAdapterTraceFlag
    {
    }

    /// <summary>
    /// Network adapter discard trace flag intended for diagnostic traces of messages/frames that are discarded.
    /// </summary>
    public class NetworkAdapterDiscardedTraceFlag : NetworkAdapterTraceFlag
    {
    }
}

namespace BRIVOTEC.Diagnostics
{
    /// <summary>
    /// Base flag class use by connector for diagnostic purposed.
    /// </summary>
    public abstract class ConnectorTraceFlag : NetworkTraceFlag
    {
        /// <summary>
        /// Protected so that only the derived connector flags are created. None of these classes
        /// holds state, so a flag is told apart by its type alone. Adding a connector category
        /// means adding a subclass here, not a value.
        /// </summary>
        protected ConnectorTraceFlag()
        {
        }
    }

    /// <summary>
    /// Verbose trace flag intended for verbose logging and diagnostic purposes.
    /// </summary>
    public class ConnectorVerboseTraceFlag : ConnectorTraceFlag
    {
    }

    /// <summary>
    /// Frame transported and received trace flag intended to enable diagnostic tracing for the application protocol frames as they are sent or received.
    /// </summary>
    public class ConnectorFrameTraceFlag : ConnectorTraceFlag
    {
    }

    /// <summary>
    /// Trace flag enabling traces related to protocol routing.
    /// </summary>
    public class ConnectorRoutingTraceFlag : ConnectorTraceFlag
    {
    }

    /// <summary>
    /// Events trace flag intended to enabling tracing of state machine events sent to the Connector. These may be connection events, peer discovery events, certificate events or other events depending on the application layer protocol. 
    /// </summary>
    public class ConnectorEventsTraceFlag : ConnectorTraceFlag
    {
    }

    /// <summary>
    /// State trace flag intended to enable tracing of connector transport and application state changes.
    /// </summary>
    public class ConnectorStateTraceFlag : ConnectorTraceFlag
    {
    }

    /// <summary>
    /// Debugging trace flag intended to trace changes to protocol tables, typically the channel map.
    /// </summary>
    public class ConnectorChannelMapTraceFlag : ConnectorTraceFlag
    {
    }

    /// <summary>
    /// Trace flag diagnostic to enable traces to be written for cases where other errors were encountered.
    /// </summary>
    public class ConnectorWarningTraceFlags : ConnectorTraceFlag
    {
    }
}

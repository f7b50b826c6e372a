using System.Linq;

namespace BRIVOTEC.Diagnostics
{
    /// <summary>
    /// Base flag class for network diagnostic tracing.
    /// </summary>
    public abstract class NetworkTraceFlag
    {
        /// <summary>
        /// Protected so that only the derived flag types are created. Each flag is identified by
        /// its type, since none of these classes declares members.
        /// </summary>
        protected NetworkTraceFlag()
        {
        }
    }

    /// <summary>
    /// This is the base for the network adapter flags declared in NetworkAdapterTraceFlag.cs. A
    /// type test against it matches all of them.
    /// </summary>
    public abstract class NetworkAdapterTraceFlag : NetworkTraceFlag
    {
        protected NetworkAdapterTraceFlag()
        {
        }
    }

    /// <summary>
    /// Routing trace flag intended to enable diagnostic tracing of file messages that are routed between services.
    /// </summary>
    public class NetworkRoutingTraceFlag : NetworkTraceFlag
    {
    }

    /// <summary>
    /// Trace flag to enable diagnostic tracing of network messages.
    /// </summary>
    public class NetworkMessageTraceFlag : NetworkTraceFlag
    {
    }

    /// <summary>
    /// CUBE network service catalog trace flag.
    /// </summary>
    public class ServiceCatalogTraceFlag : NetworkTraceFlag
    {
    }

    /// <summary>
    /// Service resolver events trace flag intended to aide diagnostics of addressing events.
    /// </summary>
    public class ServiceResolverEventsTraceFlag : NetworkTraceFlag
    {
    }

    /// <summary>
    /// Service resolver I/O trace flag intended to aide diagnostics of address resolution input/output.
    /// </summary>
    public class ServiceResolverIOTraceFlag : NetworkTraceFlag
    {
    }

    

    /// <summary>
    /// Trace flag for diagnostic tracing of protected service connector socket I/O traffic monitoring.
    /// </summary>
    public class ProtectedSocketConnectorIOTraceFlag : NetworkTraceFlag
    {
    }

    /// <summary>
    /// Selects tracing of security activity on the protected socket connector, apart from its I/O
    /// traffic flag.
    /// </summary>
    public class ProtectedSocketConnectorSecurityTraceFlag : NetworkTraceFlag
    {
    }

    /// <summary>
    /// This is the base for the relay stream flags below, so the stream categories can be matched
    /// together.
    /// </summary>
    public abstract class RelayStreamTraceFlag : NetworkTraceFlag
    {
        protected RelayStreamTraceFlag()
        {
        }
    }

    /// <summary>
    /// Trace flag to enable debug tracing of event messages sent to the relay stream.
    /// </summary>
    /// <seealso cref="RelayStreamTraceFlag" />
    public class RelayStreamEventsTraceFlag : RelayStreamTraceFlag
    {
    }

    /// <summary>
    /// Trace flag to enable debug tracing of state changes made to the relay stream object.
    /// </summary>
    /// <seealso cref="RelayStreamTraceFlag" />
    public class RelayStreamStateTraceFlag : RelayStreamTraceFlag
    {
    }

    /// <summary>
    /// Trace flag to enable debug tracing of I/O activity of the relay stream.
    /// </summary>
    /// <seealso cref="RelayStreamTraceFlag" />
    public class RelayStreamIOTraceFlag : RelayStreamTraceFlag
    {
    }

    /// <summary>
    /// Trace flag to enable debug tracing of Notify I/O traffic to and from the relay's fabric.
    /// </summary>
    /// <seealso cref="RelayStreamTraceFlag" />
    public class RelayStreamNotifyTraceFlag : RelayStreamTraceFlag
    {
    }

    //////Service Dispatcher/Publisher
    public class ServicePublisherTraceFlag
    {
    }
    /// <summary>
    /// ServicePublisherTraceFlag neither derives from NetworkTraceFlag nor is abstract, so a type
    /// test against NetworkTraceFlag does not match these publisher flags.
    /// </summary>
    public class ServicePublisherVerboseTraceFlag : ServicePublisherTraceFlag
    {
    }
    public class ServicePublisherEventsTraceFlag : ServicePublisherTraceFlag
    {
    }

    ///////////////////////Socket Over Http Proxy
    public abstract class SocketProxyTraceFlag
    {
        /// <summary>
        /// SocketProxyTraceFlag also stands outside NetworkTraceFlag, so the proxy flags form their
        /// own hierarchy.
        /// </summary>
        protected SocketProxyTraceFlag()
        {
        }
    }

    public class SocketProxyIOTraceFlag : SocketProxyTraceFlag
    {
    }

    public class SocketProxyMessageTraceFlag : SocketProxyTraceFlag
    {
    }

    public class SocketProxyClientTraceFlag : SocketProxyTraceFlag
    {
    }

    public class SocketProxyClientIOTraceFlag : SocketProxyTraceFlag
    {
    }

    public class SocketProxyWarningsTraceFlag : SocketProxyTraceFlag
    {
    }

    /// <summary>
    /// Trace flag to enable debug tracing of events occurring to the socket adapter.
    /// </summary>
    /// <seealso cref="NetworkTraceFlag" />
    internal class SocketAdapterEventsTraceFlag : NetworkTraceFlag
    {
    }

    /// <summary>
    /// These two are internal, so they can only be referenced inside this assembly.
    /// </summary>
    internal class SocketProxyEventsTraceFlag : SocketProxyTraceFlag
    {
    }

    internal class SocketProxyStateTraceFlag : SocketProxyTraceFlag
    {
    }
}

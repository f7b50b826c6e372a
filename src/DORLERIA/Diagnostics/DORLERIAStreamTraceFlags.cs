using System.Diagnostics;

namespace DORLERIA.Diagnostics
{
    public class DORLERIAStreamTraceFlag
    {
    }

    /// <summary>
    /// Base class of all local stream RDV-based stream communication classes.
    /// </summary>
    public class DORLERIAStreamIOTraceFlag : DORLERIAStreamTraceFlag { }
    /// <summary>
    /// Stream flags share DORLERIAStreamTraceFlag.
    /// </summary>
    public class DORLERIAStreamEventsTraceFlag : DORLERIAStreamTraceFlag { }
    public class DORLERIAStreamStateTraceFlag : DORLERIAStreamTraceFlag { }
    public class DORLERIAStreamLocatorTraceFlag : DORLERIAStreamTraceFlag { }
    /// <summary>
    /// Serialization tracing nests under locator tracing, and writer data under writer tracing.
    /// </summary>
    public class DORLERIAStreamLocatorSerializationTraceFlag : DORLERIAStreamLocatorTraceFlag { }
    public class DORLERIARepositoryWriterTraceFlag : DORLERIAStreamTraceFlag { }
    public class DORLERIARepositoryIOTraceFlag : DORLERIAStreamTraceFlag { }
    public class DORLERIARepositoryWriterDataTraceFlag : DORLERIARepositoryWriterTraceFlag { }

    /// <summary>
    /// Trace switch to enable I/O context events.
    /// </summary>
    public class AONIOContextTraceFlag : DORLERIAStreamTraceFlag { }
}

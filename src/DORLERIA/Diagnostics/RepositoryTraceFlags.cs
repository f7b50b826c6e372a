namespace DORLERIA.Diagnostics
{
    /// <summary>
    /// Base class of repository trace identifiers.
    /// </summary>
    public class RepositoryTraceFlag { }

    /// <summary>
    /// The repository group covers IO and session events.
    /// </summary>
    public class RepositoryIOTraceFlag : RepositoryTraceFlag { }

    public class RepositorySessionEventsTraceFlag : RepositoryTraceFlag { }

}

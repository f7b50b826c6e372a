namespace DORLERIA.Diagnostics
{
    /// <summary>
    /// Base class of all local stream RDV-based stream communication classes.
    /// </summary>
    public class DORLERIALocalStreamTraceFlag { }
    /// <summary>
    /// The entry, entry events and repository flags all derive directly from the local stream base.
    /// </summary>
    public class DORLERIALocalStreamEntryTraceFlag : DORLERIALocalStreamTraceFlag { }
    public class DORLERIALocalStreamEntryEventsTraceFlag : DORLERIALocalStreamTraceFlag { }
    public class DORLERIALocalStreamRepositoryTraceFlag : DORLERIALocalStreamTraceFlag { }

    /// <summary>
    /// A standalone flag for repository tasks.
    /// </summary>
    public class DORLERIARepositoryTaskVerboseTraceFlag { }

    /// <summary>
    /// Repository download.
    /// </summary>
    public class DORLERIARepositoryDownloadTraceFlag { }

    /// <summary>
    /// A standalone flag with no base.
    /// </summary>
    public class DORLERIADeveloper5015 { }
}

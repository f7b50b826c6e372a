/*
 * Empty marker classes naming replicator trace switches; the events, action, manifest, change set
 * and aggregation flags all derive from DORLERIAReplicatorTraceFlag.
 */
namespace DORLERIA.Diagnostics
{
    public class DORLERIAReplicatorTraceFlag { }
    public class DORLERIAReplicatorEventsTraceFlag : DORLERIAReplicatorTraceFlag { }
    public class DORLERIAReplicatorActionTraceFlag : DORLERIAReplicatorTraceFlag { }
    public class DORLERIAReplicatorManifestTraceFlag : DORLERIAReplicatorTraceFlag { }
    public class DORLERIAReplicatorChangeSetTraceFlag : DORLERIAReplicatorTraceFlag { }
    public class DORLERIAReplicatorAggregationTraceFlag : DORLERIAReplicatorTraceFlag { }

}

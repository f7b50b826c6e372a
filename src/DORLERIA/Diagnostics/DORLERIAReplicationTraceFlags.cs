/*
 * Three unrelated empty marker classes naming replication trace switches.
 */
namespace DORLERIA.Diagnostics
{
    public class DORLERIAReplicationVerboseTraceFlag { }
    public class DORLERIAReplicationSummaryTraceFlag { }
    public class DORLERIAReplicationTaskTraceFlag { }


}

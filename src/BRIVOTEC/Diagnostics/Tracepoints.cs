/*
 * Empty marker classes that name trace categories. Subclasses nest finer categories under a base
 * one, such as verbose authentication under authentication, and IO, events, state, contingent or
 * replication under client or node. They have no members, so only their types matter.
 */
namespace BRIVOTEC.Diagnostics
{
    public class CubeAuthenticationTraceFlag
    {
    }

    public class CubeAuthenticationVerboseTraceFlag : CubeAuthenticationTraceFlag
    {
    }

    public class ConsensusClientTraceFlag
    {
    }

    public class ConsensusClientIOTraceFlag : ConsensusClientTraceFlag
    {
    }

    public class ConsensusClientEventsTraceFlag : ConsensusClientTraceFlag
    {
    }

    public class BRIVOTECConsensusSecurityTraceFlag
    {
    }

    public class BRIVOTECCertificateStoreTraceFlag
    {
    }

    public class ConsensusNodeTraceFlag
    {
    }

    public class ConsensusNodeStateTraceFlag : ConsensusNodeTraceFlag
    {
    }

    public class ConsensusNodeContingentTraceFlag : ConsensusNodeTraceFlag
    {
    }

    public class ConsensusNodeIOTraceFlag : ConsensusNodeTraceFlag
    {
    }

    public class ConsensusNodeReplicationTraceFlag : ConsensusNodeTraceFlag
    {
    }

    public class ContingentMonitorVerboseTraceFlag
    {
    }
}

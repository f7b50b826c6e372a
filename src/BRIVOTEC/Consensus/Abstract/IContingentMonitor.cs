/*
 * Describes a monitor over one named contingent's nodes. It exposes a monitor per node, overall
 * pending and synchronization flags, and a count of consensus nodes. A node monitor is obtained by
 * address through AcquireMonitor. The monitor is populated and revalidated from certificate data,
 * and its synchronization can be reset.
 */
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Client.Operations;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical.Connections;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using System.Collections.Generic;

namespace BRIVOTEC.Consensus.Abstract
{
    public interface IContingentMonitor
    {
        string ContingentName { get; }
        IEnumerable<IContingentNodeMonitor> Nodes { get; }

        bool IsStatusPending { get; }
        bool IsSynchronized { get; }
        int NumberOfConsensusNodes { get; }

        IContingentNodeMonitor AcquireMonitor(NetworkAddress address);

        void Populate(ICertificateStore store);
        /// <summary>
        /// Overload that takes a single subject status instead of a whole certificate store.
        /// </summary>
        void Populate(CertificateSubjectStatus certstat);

        void ResetSynchronization();

        void Revalidate(ICertificateStore store);
    }
}

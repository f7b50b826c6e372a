/*
 * Describes what a contingent monitor holds about one node: its address, adapter bindings,
 * certificate status and subject, and flags for activity, locality, membership, service assignment
 * and synchronization. Endpoints and service names are registered onto it. StartSynchronization
 * takes a timestamp and returns one, and the outcome is reported through Synchronization. A
 * pending status set from a StatusMessage is cleared by ClearPending_STATUS, which takes a message
 * and returns a bool.
 */
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Security.Data;
using System;
using System.Collections.Generic;
using BRIVOTEC.Consensus.Messages;

namespace BRIVOTEC.Consensus.Abstract
{
    public interface IContingentNodeMonitor
    {
        NetworkAddress Address { get; }
        IEnumerable<AdapterData> Bindings { get; }
        CertificateSubjectStatus CertificateStatus { get; }
        Subject Subject { get; }

        bool IsActive { get; }
        bool IsLocal { get; }
        bool IsStatusPending { get; }
        bool IsServiceAssigned { get; }
        bool IsSynchronized { get; }

        SynchronizationState Synchronization { get; }
        DateTime LastRTS { get; }

        void RegisterEndpoint(ServiceEndpointDescriptor sep);
        void RegisterService(string servicename);

        DateTime StartSynchronization(DateTime lastrts);

        void SetLastRTS(SynchronizationData sdata);

        bool IsMember { get; }

        void SetStatusPending(StatusMessage message);

        bool ClearPending_STATUS(Message message);
    }
}

/*
 * Client entry point to a contingent. It exposes the adapter, the contingent name and the node
 * addresses, and it runs an Operation that is returned through a Task.
 */
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Client.Operations;
using BRIVOTEC.Network;
using System.Threading.Tasks;

namespace BRIVOTEC.Consensus.Client
{
    public interface IContingentClientNode
    {
        INetworkAdapter Adapter { get; }
        string ContingentName { get; }
        NetworkAddress[] ContingentNodes { get; }

        Task<Operation> Execute(Operation operation);
    }
}

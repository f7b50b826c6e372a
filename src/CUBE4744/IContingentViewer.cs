using System.Threading.Tasks;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using CUBE4744.Monitoring.Data;
using CUBE4744.Monitoring.Abstract;

namespace CUBE4744
{
    /// <summary>
    /// Monitoring view of a contingent: its nodes, content readers of its statistics, and
    /// operations run through its client node.
    /// </summary>
    public interface IContingentViewer
    {
        Task<ContingentNodeCollection> GetContingentNodes();

        Task<IContentReader> GetContentReader(string name, string format = null);

        Task<Operation> Execute(Operation op);
    }
}

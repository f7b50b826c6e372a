using System.Threading.Tasks;
using BRIVOTEC.Consensus.Client;
using BRIVOTEC.Contingent;
using BRIVOTEC.Network;
using CUBE4744.Simulation;

namespace CUBE4744
{
    /// <summary>
    /// One contingent known to the contingent manager: its manifest, network adapter, client
    /// node, viewer and simulator.
    /// </summary>
    public interface IContingentEntry
    {
        string ContingentName { get; }

        /// <summary>
        /// Waits for the adapter to be set up.
        /// </summary>
        INetworkAdapter Adapter { get; }

        /// <summary>
        /// Waits for the manifest to be read.
        /// </summary>
        IContingentManifest Manifest { get; }

        IContingentViewer Viewer { get; }

        Task<IContingentManifest> GetManifestAsync();

        /// <summary>
        /// Null when the manifest configures no simulator.
        /// </summary>
        Task<IContingentSimulator> GetSimulatorAsync();

        Task<IContingentClientNode> GetNode();
    }
}

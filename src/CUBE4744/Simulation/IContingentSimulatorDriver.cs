using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading.Tasks;

namespace CUBE4744.Simulation
{
    /// <summary>
    /// Hosts the simulated nodes of a contingent; named by the manifest's simulator configuration
    /// (RuntimeTypeReference) and created with its parameterless constructor.
    /// </summary>
    public interface IContingentSimulatorDriver
    {
        string ContingentName { get; set; }

        /// <summary>
        /// The endpoints (ip:port) the simulated nodes listen on.
        /// </summary>
        ICollection<string> EndPoints { get; }

        void SetParameters(NameValueCollection parameters);

        Task Start();

        Task Stop();
    }
}

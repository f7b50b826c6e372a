using System.Threading.Tasks;

namespace CUBE4744.Simulation
{
    /// <summary>
    /// A local simulation of a contingent's nodes, started before the client connects.
    /// </summary>
    public interface IContingentSimulator
    {
        Task Start();

        Task Stop();
    }
}

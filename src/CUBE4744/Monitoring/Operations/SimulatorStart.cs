/*
 * Starts the named contingent's simulator. A contingent without a simulator throws, and the
 * handler reports that as an error item. On success Results stays empty, so the reply carries only
 * the completed status.
 */
using System;
using System.Threading.Tasks;

using Common;

using CUBE4744.Monitoring.Data;
using CUBE4744.Monitoring.Abstract;
using CUBE4744.Simulation;

namespace CUBE4744.Monitoring.Operations
{
    class SimulatorStart : ViewerOperation
    {
        protected override async Task Run()
        {
            IContingentEntry      entry = CUBE4744ContingentManager.Instance.OpenContingent(Request.ContingentName);
            IContingentSimulator  simulator = await entry.GetSimulatorAsync();

            if (simulator != null)
            {
                await simulator.Start();
            }
            else
            {
                throw new NotSupportedException($"E4778-15: CUBE contingent {entry.ContingentName.Quote()} does not support simulation.");
            }
        }
    }
}

// The consensus nodes of one contingent (BRIVOTEC.Consensus.NetworkConsensusNode, each with its VDB database), started
// through the contingent's own simulator hook: the manifest the client's ContingentManifestCache reads
// (<local application data>/QUASADEX/ContingentCache/<contingent>.xml) names the driver in its SimulatorConfiguration
// (CUBE4744.Simulation.ContingentSimulatorDriver), which runs one node on each of its endpoints.
// Start: mono hosts/ContingentHost/bin/Debug/net48/ContingentHost.exe <contingent>
using System;
using System.Threading;
using CUBE4744;

namespace Hosts.ContingentHost
{
    public static class ContingentHostProgram
    {
        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: ContingentHost <contingent>");
                Environment.Exit(2);
            }
            // the nodes' log on the console
            Common.Logging.LogContext.Default.AddFollower(new Common.Logging.ConsoleLogFollower());
            var entry = CUBE4744ContingentManager.Instance.OpenContingent(args[0]);
            var simulator = entry.GetSimulatorAsync().Result
                ?? throw new NotSupportedException("E4778-15: CUBE contingent " + entry.ContingentName + " does not support simulation.");
            simulator.Start().Wait();
            Console.WriteLine("CUBE contingent " + entry.ContingentName + " running on " + string.Join(", ", entry.Manifest.EndPoints) + ".");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

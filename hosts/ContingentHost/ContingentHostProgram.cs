// The consensus nodes of one contingent (BRIVOTEC.Consensus.NetworkConsensusNode, each with its VDB database), started
// through the contingent's own simulator hook: the manifest the client's ContingentManifestCache reads
// (<local application data>/QUASADEX/ContingentCache/<contingent>.xml) names the driver in its SimulatorConfiguration
// (CUBE4744.Simulation.ContingentSimulatorDriver), which runs one node on each of its endpoints. Beside them, the
// contingent viewer's web API (CUBE4744.Monitoring.ContingentViewerWebHandler) on the project's HTTP server, on loopback.
// Start: mono hosts/ContingentHost/bin/Debug/net48/ContingentHost.exe <contingent> [--viewer-port 4744]
using System;
using System.Linq;
using System.Net;
using System.Threading;
using Communication.Server.HTTP;
using CUBE4744;
using CUBE4744.Monitoring;

namespace Hosts.ContingentHost
{
    public static class ContingentHostProgram
    {
        public static void Main(string[] args)
        {
            int port = 4744;
            var rest = new Common.VersatileCommandLineParser()
                .WithOptionRule(1, a => port = int.Parse(a[0]), "--viewer-port")
                .Parse(args).ToArray();
            if (rest.Length != 1)
            {
                Console.Error.WriteLine("usage: ContingentHost <contingent> [--viewer-port 4744]");
                Environment.Exit(2);
            }
            // the nodes' log on the console
            Common.Logging.LogContext.Default.AddFollower(new Common.Logging.ConsoleLogFollower());
            var entry = CUBE4744ContingentManager.Instance.OpenContingent(rest[0]);
            var simulator = entry.GetSimulatorAsync().Result
                ?? throw new NotSupportedException("E4778-15: CUBE contingent " + entry.ContingentName + " does not support simulation.");
            simulator.Start().Wait();
            Console.WriteLine("CUBE contingent " + entry.ContingentName + " running on " + string.Join(", ", entry.Manifest.EndPoints) + ".");
            using (var server = CreateViewerServer(port))
            {
                Console.WriteLine("CUBE contingent viewer http://" + server.Address + ":" + server.Port + "/ running.");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// The contingent viewer's web API (POST of a ViewerRequest, GET /api/&lt;contingent&gt;/&lt;content&gt;.&lt;format&gt;)
        /// served on loopback, started. The handler turns on the manager's simulator: an entry's nodes start once,
        /// through the entry's one simulator wrapper, whether the host or a request starts them first.
        /// </summary>
        public static HttpServer CreateViewerServer(int port)
        {
            var server = new HttpServer { Address = IPAddress.Loopback, Port = port };
            server.Start();
            server.AddHandlerMapping("/", new ContingentViewerWebHandler());
            return server;
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using BRIVOTEC.Contingent;
using CUBE4744;
using CUBE4744.Simulation;
using DRATAVEL.Data;

using Xunit;

namespace Security.Tests.BRIVOTEC
{
    /// <summary>
    /// A contingent's consensus nodes as hosts/ContingentHost starts them (the simulator driver its
    /// manifest names), on loopback, each with its database on the VDB engine, and the program's
    /// contingent client.
    /// </summary>
    public class ConsensusNodeTests
    {
        static ConsensusNodeTests() => global::Security.Tests.SOLDATRA.LibraryDistribution.Initialize();

        [Fact]
        public async Task NodesAgreeOnTheirContingentAndAnswerTheClientsStatus()
        {
            var name = "test" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".example";
            var directory = Path.Combine(Path.GetTempPath(), "consensus-" + name);
            var endpoints = Enumerable.Range(0, 3).Select(i => "127.0.0.1:" + AdapterTests.FreePort()).ToArray();
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, name + ".xml"),
                "<Contingent xmlns='urn:bralera.example:contingent:4776'><ContingentName>" + name + "</ContingentName>" +
                string.Concat(endpoints.Select(e => "<EndPoint>" + e + "</EndPoint>")) + "</Contingent>");
            ContingentManifestCache.Instance.SearchPath.Add(directory);
            CUBE4744ContingentManager.Instance.OpenContingent(name);
            var driver = new ContingentSimulatorDriver { ContingentName = name, DataDirectory = directory, Timeout = 60 };
            foreach (var e in endpoints)
                driver.EndPoints.Add(e);
            try
            {
                await driver.Start();
                Assert.All(driver.Nodes, n => Assert.True(n.IsReady));

                var client = await CUBE4744ContingentManager.Instance.GetClient("cube://" + name + "/", global::Security.Tests.DRATAVEL.AttachmentSignatureTests.SelfSigned());

                // the client's status call goes through the contingent: its ticket from one node,
                // the token from the node it asks, the repository's status from that node's database
                var status = await client.Status(new StatusRequest());
                var session = status.Items.OfType<SessionStatus>().Single();
                Assert.False(string.IsNullOrEmpty(session.UserName));
                Assert.NotEqual("anonymous", session.UserName);
                Assert.Single(status.Items.OfType<RepositoryStatus>());
            }
            finally
            {
                await driver.Stop();
                ContingentManifestCache.Instance.SearchPath.Remove(directory);
                Directory.Delete(directory, true);
            }
        }
    }
}

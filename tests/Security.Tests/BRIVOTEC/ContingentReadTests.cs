using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using BRIVOTEC.Contingent;
using CUBE4744;
using CUBE4744.Simulation;
using Common;
using DORLERIA.Streams.Caching;
using Security.X509;

using Xunit;

namespace Security.Tests.BRIVOTEC
{
    /// <summary>
    /// The program's contingent client reading what the consensus nodes hold (ConsensusNodeTests'
    /// nodes and client).
    /// </summary>
    public class ContingentReadTests
    {
        static ContingentReadTests() => global::Security.Tests.SOLDATRA.LibraryDistribution.Initialize();

        [Fact]
        public async Task TheClientsHeadFindsTheContentOneNodeHolds()
        {
            var name = "read" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".example";
            var directory = Path.Combine(Path.GetTempPath(), "consensus-" + name);
            var endpoints = Enumerable.Range(0, 3).Select(i => "127.0.0.1:" + AdapterTests.FreePort()).ToArray();
            var user = global::Security.Tests.DRATAVEL.AttachmentSignatureTests.SelfSigned();
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, name + ".xml"),
                "<Contingent xmlns='urn:bralera.example:contingent:4776'><ContingentName>" + name + "</ContingentName>" +
                string.Concat(endpoints.Select(e => "<EndPoint>" + e + "</EndPoint>")) + "</Contingent>");
            ContingentManifestCache.Instance.SearchPath.Add(directory);
            CUBE4744ContingentManager.Instance.OpenContingent(name);
            var driver = new ContingentSimulatorDriver { ContingentName = name, DataDirectory = directory, Timeout = 60, Supervisor = user.GetQualifiedUserName() };
            foreach (var e in endpoints)
                driver.EndPoints.Add(e);
            try
            {
                await driver.Start();
                var client = await CUBE4744ContingentManager.Instance.GetClient("cube://" + name + "/", user);

                // the content as the storage service of the second node keeps it
                var content = Guid.NewGuid().ToByteArray();
                await new LocalStreamRepository(Path.Combine(directory, "node1")).InstallStreamAsync(new MemoryStream(content));
                var unknown = Guid.NewGuid().ToByteArray().ToSHA256();

                Assert.True(await client.Head(content.ToSHA256()));
                Assert.False(await client.Head(unknown));
                Assert.Equal(new[] { unknown }, await client.Head(new[] { content.ToSHA256(), unknown }));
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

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
            var user = global::Security.Tests.DRATAVEL.AttachmentSignatureTests.SelfSigned();
            await ConsensusNodeTests.WithNodes("read", user, 60, async (driver, name, directory) =>
            {
                var client = await CUBE4744ContingentManager.Instance.GetClient("cube://" + name + "/", user);

                // the content as the storage service of the second node keeps it
                var content = Guid.NewGuid().ToByteArray();
                await new LocalStreamRepository(Path.Combine(directory, "node1")).InstallStreamAsync(new MemoryStream(content));
                var unknown = Guid.NewGuid().ToByteArray().ToSHA256();

                Assert.True(await client.Head(content.ToSHA256()));
                Assert.False(await client.Head(unknown));
                Assert.Equal(new[] { unknown }, await client.Head(new[] { content.ToSHA256(), unknown }));
            });
        }
    }
}

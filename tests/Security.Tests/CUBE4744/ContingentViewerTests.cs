using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

using CUBE4744;
using Hosts.ContingentHost;

using Xunit;

namespace Security.Tests.CUBE4744
{
    /// <summary>
    /// The contingent viewer's web API as hosts/ContingentHost serves it, beside a contingent's nodes
    /// (ConsensusNodeTests' nodes).
    /// </summary>
    public class ContingentViewerTests
    {
        static ContingentViewerTests() => global::Security.Tests.SOLDATRA.LibraryDistribution.Initialize();

        [Fact]
        public async Task TheHostsViewerAnswersFromTheRunningNodes()
        {
            var user = global::Security.Tests.DRATAVEL.AttachmentSignatureTests.SelfSigned();
            await global::Security.Tests.BRIVOTEC.ConsensusNodeTests.WithNodes("viewer", user, 120, async (driver, name, directory) =>
            {
                using (var server = ContingentHostProgram.CreateViewerServer(0))
                using (var web = new WebClient { BaseAddress = "http://127.0.0.1:" + server.Port + "/" })
                {
                    async Task<string> Post(string action)
                    {
                        web.Headers[HttpRequestHeader.ContentType] = "application/json";
                        var answer = web.UploadStringTaskAsync("", "{\"$type\":\"CUBE4744.Monitoring.Data.ViewerRequest\",\"Action\":\"" + action + "\",\"ContingentName\":\"" + name + "\"}");
                        Assert.True(answer == await Task.WhenAny(answer, Task.Delay(60000)), action + " timed out");
                        return await answer;
                    }

                    // the viewer's client node connects to the nodes, and lists its connection to each
                    Assert.Contains("\"IsConnected\": true", await Post("contingent-connect"));
                    var connections = await Post("connection-listing");
                    Assert.All(driver.EndPoints, e => Assert.Contains("\"EndPoint\": \"" + e + "\"", connections));

                    // after a put, the nodes' consensus statistics drawn
                    var client = await CUBE4744ContingentManager.Instance.GetClient("cube://" + name + "/", user);
                    var put = client.Put(new MemoryStream(Encoding.UTF8.GetBytes("content " + name)));
                    Assert.True(put == await Task.WhenAny(put, Task.Delay(60000)), "put timed out");
                    Assert.Contains("<svg", await web.DownloadStringTaskAsync("api/" + name + "/consensus-statistics.svg"));
                }
            });
        }
    }
}

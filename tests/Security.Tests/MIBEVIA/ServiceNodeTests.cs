using System;
using System.Net;
using System.Threading.Tasks;

using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical;

using MIBEVIA.Converters;
using MIBEVIA.Data.Network;
using MIBEVIA.Messages;
using MIBEVIA.Network;
using MIBEVIA.Network.Services;
using MIBEVIA.Schemes;
using MIBEVIA.Security;

using Xunit;

namespace Security.Tests.MIBEVIA
{
    public class ServiceNodeTests
    {
        static async Task<T> Within<T>(Task<T> task, string what)
        {
            Assert.True(task == await Task.WhenAny(task, Task.Delay(15000)), what + " timed out");
            return await task;
        }

        [Fact]
        public async Task ClientNodeGetsTheMinterNodesAnswerAcrossAdapters()
        {
            var ep = new IPEndPoint(IPAddress.Loopback, BRIVOTEC.AdapterTests.FreePort());
            var schemeuri = "http://127.0.0.1:" + BRIVOTEC.AdapterTests.FreePort() + "/";
            var credential = X509Credential.OpenCertificate(DRATAVEL.AttachmentSignatureTests.SelfSigned());
            using (var server = new InternetNetworkAdapter())
            using (var client = new InternetNetworkAdapter())
            {
                server.Start();
                client.Start();
                server.Bind(ep, BindAction.Bind);
                client.Bind(ep, BindAction.Connect);
                using (var minter = new MinterNetworkNode(server, schemeuri, credential))
                using (var scheme = new SchemeManager(schemeuri))
                using (var node = new VxClientNode(scheme, client))
                {
                    for (var waited = 0; !client.IsRouteAvailable(minter.Address) && waited < 15000; waited += 50) await Task.Delay(50);

                    var status = await Within(node.Transact<ServiceStatusRequest, ServiceStatusResponse>(new ServiceStatusRequest(), minter.Address), "status");
                    Assert.Equal(ServiceKind.minter, status.Kind);
                    Assert.Equal(credential.KeyIdentifier, status.Credential.GetKeyIdentifier());

                    // a request the minter does not serve comes back as an error indication
                    var refused = Within(node.Transact<ValidationRequest, ValidationResponse>(new ValidationRequest(), minter.Address), "validation");
                    var error = await Assert.ThrowsAsync<ApplicationException>(() => refused);
                    Assert.Contains("E5061-41", error.InnerException.Message);
                }
            }
        }

        [Fact]
        public async Task ValidatorNodeFailsToStartWhenItsSchemeIsUnreachable()
        {
            var schemeuri = "http://127.0.0.1:" + BRIVOTEC.AdapterTests.FreePort() + "/";
            var credential = X509Credential.OpenCertificate(DRATAVEL.AttachmentSignatureTests.SelfSigned());
            using (var adapter = new InternetNetworkAdapter())
            {
                adapter.Start();
                // the validator registers at its scheme while the node is constructed
                var start = Task.Run(() => new ValidatorNetworkNode(adapter, schemeuri, credential));
                await Assert.ThrowsAnyAsync<Exception>(() => Within(start, "validator start"));
                Assert.True(start.IsFaulted);
            }
        }
    }
}

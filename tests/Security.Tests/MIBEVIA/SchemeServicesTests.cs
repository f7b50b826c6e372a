using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

using Applications.Chat.Data.Wallet;
using Applications.Chat.Services;
using Applications.Chat.Services.Wallet;

using global::DORLERIA.Collections;
using global::DORLERIA.Collections.Data;
using global::DORLERIA.Security;
using global::DORLERIA.Security.Data;

using Hosts.CubeHost;
using Stubs.SchemeHost;

using Xunit;

namespace Security.Tests.MIBEVIA
{
    /// <summary>
    /// The project's own minter and validator of a scheme on loopback (started as stubs/SchemeHost starts them, the
    /// scheme's files served by it, the coin repository on the CUBE host), used by the wallet as the chat uses it.
    /// </summary>
    public class SchemeServicesTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "vx-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        static async Task<T> Within<T>(Task<T> task, string what)
        {
            Assert.True(task == await Task.WhenAny(task, Task.Delay(60000)), what + " timed out");
            return await task;
        }

        [Fact]
        public async Task AnAccountIsOpenedAndAVoucherMintedThroughTheMinterAndValidator()
        {
            var owner = global::Security.Tests.Chat.WalletManagerTests.Owner(_dir, null);

            var accept = ServicePointManager.ServerCertificateValidationCallback;
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            try
            {
                using (var cube = CubeHostProgram.CreateServer(new[] { "--data", Path.Combine(_dir, "cube"), "--port", BRIVOTEC.AdapterTests.FreePort().ToString(), "--supervisor", "vxminter" }))
                {
                    cube.Start();
                    var node = new IPEndPoint(IPAddress.Loopback, BRIVOTEC.AdapterTests.FreePort());
                    using (var scheme = new SchemeHostStub("http://127.0.0.1:" + BRIVOTEC.AdapterTests.FreePort() + "/", cube.Location, node, Path.Combine(_dir, "scheme")))
                    using (var ws = new DORLERIAWorkspace())
                    {
                        await Within(scheme.StartServices().ContinueWith(t => { t.Wait(); return 0; }), "services start");
                        await ws.Mount(new Uri(_dir).AbsoluteUri, new CollectionMountParameters { MountPath = "@" });
                        var manager = new WalletManager(ws, new[] { "@", "accounts" });

                        var from = await Within(manager.OpenAccount(new AccountOpenParameters { SchemeURI = scheme.SchemeURI, AccountLabel = "from", CreateIf = true, Security = owner }), "open");
                        Assert.Equal(AccountDisposition.Active, from.Disposition);

                        var sent = await Within(manager.Transfer(from.AccountURI, new TransferParameters { Amount = VoucherAmountOperations.FromDecimal(5m, "CHF") }), "transfer");
                        Assert.StartsWith(scheme.SchemeURI + "?coin=", sent.BrowserURL);

                        // the receiving account takes the coin (its blocks and the coin's status written in one transaction)
                        var to = await Within(manager.OpenAccount(new AccountOpenParameters { SchemeURI = scheme.SchemeURI, AccountLabel = "to", CreateIf = true, Security = owner }), "open");
                        var received = await Within(manager.Receive(to.AccountURI, sent.TransferText), "receive");
                        Assert.Equal(5m, VoucherAmountOperations.ToDecimal(received.Amount));

                        // the sender's inquiry finds the coin consumed, and the account book read again keeps the
                        // transfer's coin and its disposition
                        Assert.Equal(TransferDisposition.Consumed, (await Within(manager.InquireCoin(from.AccountURI, sent.Coin), "inquire")).Disposition);
                        using (var again = new DORLERIAWorkspace())
                        {
                            await again.Mount(new Uri(_dir).AbsoluteUri, new CollectionMountParameters { MountPath = "@" });
                            var reread = new WalletManager(again, new[] { "@", "accounts" });
                            await Within(reread.OpenAccount(new AccountOpenParameters { SchemeURI = scheme.SchemeURI, AccountLabel = "from", Security = owner }), "open again");
                            Assert.Equal(TransferDisposition.Consumed, (await reread.ReadBlock(from.AccountURI, sent.BlockKey)).CoinDisposition);
                        }
                    }
                }
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback = accept;
            }
        }
    }
}

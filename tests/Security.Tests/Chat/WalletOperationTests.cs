using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

using Applications.Chat;
using Applications.Chat.Services.Wallet.Test;

using global::DORLERIA.Collections;
using global::DORLERIA.Collections.Data;
using global::DORLERIA.Notifications;
using global::DORLERIA.Security;
using global::DORLERIA.Security.Data;

using Newtonsoft.Json.Linq;

using Xunit;

namespace Security.Tests.Chat
{
    /// <summary>
    /// The chat's wallet actions as the page posts them (ChatWalletCommand to the chat server), on a workspace
    /// whose @ is a directory collection, with accounts of the offline test scheme.
    /// </summary>
    public class WalletOperationTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "walletop-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        private static JObject Post(string location, object command)
        {
            var json = new JObject { ["$type"] = "ChatWalletCommand" };
            json.Merge(JObject.FromObject(command));
            var request = (HttpWebRequest)WebRequest.Create(location);
            request.Method = "POST";
            request.ContentType = "application/json";
            var body = Encoding.UTF8.GetBytes(json.ToString());
            using (var s = request.GetRequestStream()) s.Write(body, 0, body.Length);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }

        private static JToken Item(JObject result, string type)
        {
            Assert.True(199 == (int)result["Status"], result.ToString());
            return result["Items"].First(i => ((string)i["$type"]).EndsWith("." + type));
        }

        [Fact]
        public async Task VouchersAreTransferredFromOneTestSchemeAccountToAnotherAndReceived()
        {
            var owner = WalletManagerTests.Owner(_dir, "https://127.0.0.1:4712/");

            using (var workspace = new DORLERIAWorkspace())
            using (var server = new ChatServer(workspace) { Address = IPAddress.Loopback, Port = 0 })
            {
                workspace.DefaultSecurity = owner;
                await workspace.Mount(new Uri(_dir).AbsoluteUri, new CollectionMountParameters { MountPath = "@" });
                server.Start();
                var location = $"http://127.0.0.1:{server.Port}/";

                var from = (string)Item(Post(location, new { Action = "account-create", SchemeURI = TestScheme.DefaultSchemeURI, AccountLabel = "from-" + Guid.NewGuid().ToString("N") }), "AccountInfo")["AccountURI"];
                var to = (string)Item(Post(location, new { Action = "account-create", SchemeURI = TestScheme.DefaultSchemeURI, AccountLabel = "to-" + Guid.NewGuid().ToString("N") }), "AccountInfo")["AccountURI"];

                var amount = new { AmountText = "12.5" };
                var validated = Item(Post(location, new { Action = "voucher-transfer-validate", AccountURI = from, TransactionAmount = amount, ReferenceText = "rent" }), "TransferStatus");
                Assert.Equal(12.5m, (decimal)validated["TransactionAmount"]["AmountText"]);
                var sent = Item(Post(location, new { Action = "voucher-transfer-effectuate", AccountURI = from, TransactionAmount = amount, ReferenceText = "rent" }), "TransferStatus");
                var text = (string)sent["Transfer"]["TransferText"];
                Assert.False(string.IsNullOrEmpty(text), sent.ToString());

                // a notification of kind "mibevia" carrying the transfer reaches the wallet, which offers to receive it
                var notified = await NotificationDispatcher.Translate("mibevia", text);
                Assert.Contains(notified, n => n.Actions == "AccountReceive");

                var decoded = Item(Post(location, new { Action = "voucher-receive-validate", TransferText = text, AccountURI = to }), "ReceiveStatus");
                Assert.Equal(to, (string)decoded["AccountURI"]);
                Item(Post(location, new { Action = "voucher-receive-effectuate", TransferText = text, AccountURI = to }), "ReceiveResult");

                // a second transfer is reverted: its coin goes back to the sender
                var second = Item(Post(location, new { Action = "voucher-transfer-effectuate", AccountURI = from, TransactionAmount = new { AmountText = "3" } }), "TransferStatus");
                Item(Post(location, new { Action = "voucher-transfer-revert", AccountURI = from, TransferText = (string)second["Transfer"]["TransferText"] }), "ReceiveResult");

                // account-status installs the wallet in the inventory first; the listing reads the accounts alone
                var infos = Item(Post(location, new { Action = "account-listing" }), "AccountInfoCollection")["Infos"];
                Assert.Equal(12.5m, (decimal)infos.Single(i => (string)i["AccountURI"] == to)["Balance"]["AmountText"]);
                Assert.Equal(-12.5m, (decimal)infos.Single(i => (string)i["AccountURI"] == from)["Balance"]["AmountText"]);
                Assert.Single(Item(Post(location, new { Action = "account-history-listing", AccountURI = to }), "AccountHistoryCollection")["Records"].Where(r => (bool)r["IsReceive"]));

                var malformed = Post(location, new { Action = "voucher-transfer-validate", AccountURI = from, TransactionAmount = new { AmountText = "twelve" } });
                Assert.Equal(900, (int)malformed["Status"]);
                Assert.Contains("E4594-08", malformed["Items"].Single().ToString());
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Factory;
using BRIVOTEC.Contingent;
using CUBE4744;
using CUBE4744.Simulation;
using Common;
using DORLERIA.Drivers.CUBE;
using DORLERIA.Security;
using DRATAVEL.Data;
using DRATAVEL.Replication;
using DRATAVEL.Replication.Data;
using Security.X509;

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

        /// <summary>
        /// Runs <paramref name="run"/> (driver, contingent name, data directory) on three nodes of a new
        /// contingent on loopback, its manifest in the client's cache and <paramref name="user"/> their
        /// supervisor; then stops them.
        /// </summary>
        internal static async Task WithNodes(string prefix, X509Certificate2 user, int timeout, Func<ContingentSimulatorDriver, string, string, Task> run)
        {
            var name = prefix + Guid.NewGuid().ToString("N").Substring(0, 8) + ".example";
            var directory = Path.Combine(Path.GetTempPath(), "consensus-" + name);
            var endpoints = Enumerable.Range(0, 3).Select(i => "127.0.0.1:" + AdapterTests.FreePort()).ToArray();
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, name + ".xml"),
                "<Contingent xmlns='urn:bralera.example:contingent:4776'><ContingentName>" + name + "</ContingentName>" +
                string.Concat(endpoints.Select(e => "<EndPoint>" + e + "</EndPoint>")) + "</Contingent>");
            ContingentManifestCache.Instance.SearchPath.Add(directory);
            CUBE4744ContingentManager.Instance.OpenContingent(name);
            var driver = new ContingentSimulatorDriver { ContingentName = name, DataDirectory = directory, Timeout = timeout, Supervisor = user.GetQualifiedUserName() };
            foreach (var e in endpoints)
                driver.EndPoints.Add(e);
            try
            {
                await driver.Start();
                await run(driver, name, directory);
            }
            finally
            {
                // as the host stops them, not on the worker that completed the client's last call
                // (a connector's dispose there waits on what that worker has yet to run)
                await Task.Run(() => driver.Stop());
                ContingentManifestCache.Instance.SearchPath.Remove(directory);
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public async Task NodesAgreeOnTheMasterOfAClientsPutAndAnswerItsStatus()
        {
            var certificate = global::Security.Tests.DRATAVEL.AttachmentSignatureTests.SelfSigned();
            // the client's user may write (a supervisor, as the driver's Supervisor parameter names)
            await WithNodes("test", certificate, 180, async (driver, name, directory) =>
            {
                Assert.All(driver.Nodes, n => Assert.True(n.IsReady));

                var client = await CUBE4744ContingentManager.Instance.GetClient("cube://" + name + "/", certificate);

                // the client's status call goes through the contingent: its ticket from one node,
                // the token from the node it asks, the repository's status from that node's database
                var status = await client.Status(new StatusRequest());
                var session = status.Items.OfType<SessionStatus>().Single();
                Assert.False(string.IsNullOrEmpty(session.UserName));
                Assert.NotEqual("anonymous", session.UserName);
                Assert.Single(status.Items.OfType<RepositoryStatus>());

                // a put completes once the master its cycle agreed on answers the client (whichever
                // node it asked); every node holds the list the cycle agreed on, the master and its
                // backup (DistributedState.Redundancy), and these two have registered it
                var put = client.Put(new MemoryStream(Encoding.UTF8.GetBytes("content " + name)));
                Assert.True(put == await Task.WhenAny(put, Task.Delay(60000)), "put timed out");
                var key = ConsensusKeyFactory.FromBytes(await put);
                var agreed = driver.Nodes.Select(n => ((ConsensusStateCompleted)n.DSM.Entries.Single(e => e.Key.Equals(key)).State).ML).ToArray();
                Assert.All(agreed, ml => Assert.Equal(agreed[0].Members, ml.Members));
                Assert.Equal(2, agreed[0].Members.Distinct().Count());
                foreach (var n in driver.Nodes.Where(n => agreed[0].Members.Contains(n.Address)))
                {
                    MasterList registered = null;
                    n.Database.LoadMasterList(n.Address, key, l => registered = l);
                    Assert.Equal(agreed[0].Members, registered?.Members);
                }
            });
        }

        [Fact]
        public async Task EachNodeHasItsStorageKeyAndTheClientsStatusCarriesIt()
        {
            var certificate = global::Security.Tests.DRATAVEL.AttachmentSignatureTests.SelfSigned();
            await WithNodes("storage", certificate, 180, async (driver, name, directory) =>
            {
                // each node's storage readied by its storage installer, as the CUBE host's
                var keys = driver.Nodes.Select(n => n.Database.Status(new StatusRequest()).Items.OfType<StorageStatus>().Single().StorageKey).ToArray();
                Assert.All(keys, Assert.NotNull);

                // the status `connect -p` records in the repository preferences names the key of the node it asked
                var client = await CUBE4744ContingentManager.Instance.GetClient("cube://" + name + "/", certificate);
                var status = await client.Status(new StatusRequest());
                Assert.Contains(status.Items.OfType<StorageStatus>().Single().StorageKey, keys);
            });
        }

        [Fact]
        public async Task TheBackupOfAKeysMasterWritesTheSignedAttachmentsTheMasterPushes()
        {
            var certificate = global::Security.Tests.DRATAVEL.AttachmentSignatureTests.SelfSigned();
            await WithNodes("push", certificate, 180, async (driver, name, directory) =>
            {
                var client = await CUBE4744ContingentManager.Instance.GetClient("cube://" + name + "/", certificate);
                var contentkey = await client.Put(new MemoryStream(Encoding.UTF8.GetBytes("attached " + name)));
                var anchor = Guid.NewGuid().ToByteArray().ToSHA256();
                var insert = new AttachParameters { ActionCode = AttachAction.Attach, ContentKey = contentkey, ContentType = "text/plain", Index = "entry" };
                insert.Signature = new PfxProtectionService().OpenCredential(certificate).ComputeAttachmentSignature(anchor, insert);
                await client.Attach(anchor, insert);

                // the master pushes the anchor's records to the other member of its list (the one a
                // master change makes master), which writes them, the signature's certificate too
                var key = ConsensusKeyFactory.FromBytes(anchor);
                MasterList registered = null;
                foreach (var n in driver.Nodes)
                    n.Database.LoadMasterList(n.Address, key, l => registered = l);
                var members = driver.Nodes.Where(n => registered.Members.Contains(n.Address)).ToArray();
                Assert.Equal(2, members.Length);
                for (var i = 0; i < 30 && !members.All(n => n.Replication.GetReplicationReader().ReplicationRead(new ReplicationReadParameters { EntityKind = ReplicationEntityKind.Anchor, EntityKey = anchor, RTSBefore = DateTime.MaxValue, MaxCount = 10 }).Records.OfType<SignatureReplicationRecord>().Any()); i++)
                    await Task.Delay(1000);
                Assert.All(members, n => Assert.Contains(n.Replication.GetReplicationReader().ReplicationRead(new ReplicationReadParameters { EntityKind = ReplicationEntityKind.Anchor, EntityKey = anchor, RTSBefore = DateTime.MaxValue, MaxCount = 10 }).Records, r => r is SignatureReplicationRecord));
            });
        }

        [Fact]
        public async Task TheOtherMemberOfAKeysListEndsItsPullFromTheMaster()
        {
            var certificate = global::Security.Tests.DRATAVEL.AttachmentSignatureTests.SelfSigned();
            await WithNodes("pull", certificate, 180, async (driver, name, directory) =>
            {
                var client = await CUBE4744ContingentManager.Instance.GetClient("cube://" + name + "/", certificate);
                var contentkey = await client.Put(new MemoryStream(Encoding.UTF8.GetBytes("pulled " + name)));
                var anchor = Guid.NewGuid().ToByteArray().ToSHA256();
                // retained as the program's attachments are (the master then holds the user's policy)
                var insert = new AttachParameters { ActionCode = AttachAction.Attach, ContentKey = contentkey, ContentType = "text/plain", Index = "entry",
                    Retention = new System.Collections.Generic.List<RetentionParameters> { new RetentionParameters { ActionCode = RetentionAction.Retain } } };
                insert.Signature = new PfxProtectionService().OpenCredential(certificate).ComputeAttachmentSignature(anchor, insert);
                await client.Attach(anchor, insert);

                // the member that is not master (the old master after a master change) pulls the
                // master's records; each read goes on after the one before, so the pull ends (it
                // read the first batch again and again: the nodes' replication never rested)
                var key = ConsensusKeyFactory.FromBytes(anchor);
                var secondary = driver.Nodes.First(n => n.DSM.Entries.Any(e => e.Key.Equals(key) && e.State is global::BRIVOTEC.Consensus.Data.CongregationStates.Secondary));
                var pull = secondary.PullReplication(secondary.DSM.Entries.First(e => e.Key.Equals(key)));
                Assert.True(pull == await Task.WhenAny(pull, Task.Delay(30000)), "pull did not end");
            });
        }

        /// <summary>An attach whose ATTACH leaves <see cref="Delay"/> ms after the master's query answer (its insert to <see cref="To"/> if set).</summary>
        class LateAttach : global::BRIVOTEC.Consensus.Client.Operations.AttachOperation
        {
            public LateAttach(ConsensusKey key, AttachParameters p) : base(key, p) { }
            public int Delay = 3000;
            public global::BRIVOTEC.Network.NetworkAddress To;
            protected override global::BRIVOTEC.Consensus.Messages.InsertRequest CreateInsert()
            {
                var insert = base.CreateInsert();
                insert.Recipient = To;
                return insert;
            }
            protected override void OnQueryComplete(Mastered mastered, global::BRIVOTEC.Consensus.Messages.QueryMessage response)
            {
                System.Threading.Thread.Sleep(Delay);
                base.OnQueryComplete(mastered, response);
            }
        }

        [Fact]
        public async Task TheMasterTakesAnAttachThatArrivesSecondsAfterItsMasterList()
        {
            var certificate = global::Security.Tests.DRATAVEL.AttachmentSignatureTests.SelfSigned();
            await WithNodes("late", certificate, 180, async (driver, name, directory) =>
            {
                var client = (global::CUBE4744.Drivers.CUBE4744ContingentClient)await CUBE4744ContingentManager.Instance.GetClient("cube://" + name + "/", certificate);
                var contentkey = await client.Put(new MemoryStream(Encoding.UTF8.GetBytes("late " + name)));
                var anchor = Guid.NewGuid().ToByteArray().ToSHA256();
                var insert = new AttachParameters { ActionCode = AttachAction.Attach, ContentKey = contentkey, ContentType = "text/plain", Index = "entry" };
                insert.Signature = new PfxProtectionService().OpenCredential(certificate).ComputeAttachmentSignature(anchor, insert);

                // under load the client's query and attach (each node's access token first) take
                // seconds; the master's state lived 2 s, and a later ATTACH met a new state (E4081-10)
                var attach = new LateAttach(ConsensusKeyFactory.FromBytes(anchor), insert) { Security = client.Security };
                var node = (global::BRIVOTEC.Consensus.Client.IContingentClientNode)typeof(global::CUBE4744.Drivers.CUBE4744ContingentClient)
                    .GetProperty("Node", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(client);
                await node.Execute(attach);
                Assert.Null(attach.Error);
                Assert.NotNull(attach.AttachResponse);
            });
        }

        [Fact]
        public async Task AnAttachToAKeysMasterAfterItsStateExpiredIsAnsweredThoughItsBackupForwardedAnInsert()
        {
            var certificate = global::Security.Tests.DRATAVEL.AttachmentSignatureTests.SelfSigned();
            await WithNodes("expiry", certificate, 180, async (driver, name, directory) =>
            {
                var client = (global::CUBE4744.Drivers.CUBE4744ContingentClient)await CUBE4744ContingentManager.Instance.GetClient("cube://" + name + "/", certificate);
                var node = (global::BRIVOTEC.Consensus.Client.IContingentClientNode)typeof(global::CUBE4744.Drivers.CUBE4744ContingentClient)
                    .GetProperty("Node", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(client);
                var contentkey = await client.Put(new MemoryStream(Encoding.UTF8.GetBytes("expiry " + name)));
                var anchor = Guid.NewGuid().ToByteArray().ToSHA256();
                var key = ConsensusKeyFactory.FromBytes(anchor);
                var credential = new PfxProtectionService().OpenCredential(certificate);
                LateAttach Attach(int i, global::BRIVOTEC.Network.NetworkAddress at)
                {
                    var insert = new AttachParameters { ActionCode = AttachAction.Attach, ContentKey = contentkey, ContentType = "text/plain", Index = "entry" + i };
                    insert.Signature = credential.ComputeAttachmentSignature(anchor, insert);
                    return new LateAttach(key, insert) { Security = client.Security, Delay = 0, To = at };
                }
                await node.Execute(Attach(0, null));
                var ml = driver.Nodes.Select(n => n.DSM.Entries.SingleOrDefault(e => e.Key.Equals(key))?.MasterList).First(l => l != null);
                var expires = driver.Nodes.Single(n => n.Address.Equals(ml.Members[0])).DSM.Entries.Single(e => e.Key.Equals(key)).Expires;

                // the backup forwards an insert to the master, which hands it the same list again
                await Task.Delay(3000);
                await node.Execute(Attach(1, ml.Members[1]));

                // past the master's state an insert to it begins a new congregation, which every node's state joins
                if (expires.AddSeconds(1) > DateTime.UtcNow)
                    await Task.Delay(expires.AddSeconds(1) - DateTime.UtcNow);
                var late = node.Execute(Attach(2, ml.Members[0]));
                Assert.True(late == await Task.WhenAny(late, Task.Delay(20000)), "the attach was not answered");
                Assert.Null((await late).Error);
            });
        }

        /// <summary>A replication context with one node's database, its replication service and what it sends.</summary>
        class PullContext : global::BRIVOTEC.Consensus.Abstract.IReplicationContext
        {
            public global::BRIVOTEC.Network.INetworkAdapter Adapter => null;
            public global::BRIVOTEC.Consensus.Database.Abstract.IBRIVOTECDA Database { get; set; }
            public DateTime LMA => DateTime.UtcNow;
            public DateTime LMM => DateTime.UtcNow;
            public global::BRIVOTEC.Network.NetworkAddress LocalAddress { get; set; }
            public MasterList MasterList { get; set; }
            public global::BRIVOTEC.Consensus.Abstract.IReplicationService Replication { get; set; }
            public readonly System.Collections.Concurrent.BlockingCollection<global::BRIVOTEC.Network.Message> Sent = new System.Collections.Concurrent.BlockingCollection<global::BRIVOTEC.Network.Message>();
            public void Send(global::BRIVOTEC.Network.Message message) => Sent.Add(message);
        }

        [Fact]
        public async Task APullWhoseReplyEndsBeforeItsResultEndsFailed()
        {
            var directory = Path.Combine(Path.GetTempPath(), "pull-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            try
            {
                var local = global::BRIVOTEC.Network.Logical.NetworkAddressManager.AllocateAddress("L");
                var master = global::BRIVOTEC.Network.Logical.NetworkAddressManager.AllocateAddress("M");
                var context = new PullContext
                {
                    Database = global::BRIVOTEC.Consensus.Database.BRIVOTECDatabaseFactory.CreateDatabase("Provider=VDB;Data Source=" + directory + ";Initial Catalog=pull", null),
                    Replication = new global::BRIVOTEC.Consensus.Replication.ReplicationService(null),
                    LocalAddress = local,
                    MasterList = new MasterList(ConsensusKeyFactory.FromBytes(Guid.NewGuid().ToByteArray().ToSHA256()), new[] { master, local }, 1, DateTime.UtcNow),
                };
                var pull = new global::BRIVOTEC.Consensus.Replication.PullReplicationObserver(context);
                var start = pull.Start();

                // the master's reply ends before its result: the pull ends, failed
                Assert.True(context.Sent.TryTake(out var request, 10000), "no pull request");
                var reply = global::BRIVOTEC.Consensus.Replication.ReplicationService.CreateReplicationResponse((global::BRIVOTEC.Network.Physical.RelayMessage)request);
                reply.Body.Flush();
                pull.ReceiveResponse(reply).ToList();
                Assert.True(start == await Task.WhenAny(start, Task.Delay(10000)), "pull did not end");
                Assert.True(start.IsFaulted, "a pull that read no result ended as completed");
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using DORLERIA.Configuration;
using DORLERIA.Shell;
using DORLERIA.Shell.Data;
using DRATAVEL.Network;
using Hosts.CubeHost;

using Newtonsoft.Json.Linq;

using Xunit;

namespace Security.Tests.Chat
{
    /// <summary>
    /// The CUBE host as hosts/CubeHost starts it, and the shell as the program starts it with the chat server: a
    /// user created with the host as home repository signs in over CHAT_POST, the inventory "@" mounts against
    /// the host, and the chat's jobs on it answer their results.
    /// </summary>
    public partial class InventoryTests : IClassFixture<InventoryTests.Host>, IDisposable
    {
        static InventoryTests() => global::Security.Tests.SOLDATRA.LibraryDistribution.Initialize();

        /// <summary>One host for the class: its first start builds the engine's library and installs its schema.</summary>
        public class Host : IDisposable
        {
            public readonly string Directory = Path.Combine(Path.GetTempPath(), "inventory-host-" + Guid.NewGuid().ToString("N"));
            public readonly DRATAVELWebServer Server;
            private readonly RemoteCertificateValidationCallback _accept = ServicePointManager.ServerCertificateValidationCallback;

            public Host()
            {
                // the program accepts the self-signed host as its start does (Host.Initialize)
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                Server = CubeHostProgram.CreateServer(new[] { "--data", Directory, "--port", global::Security.Tests.BRIVOTEC.AdapterTests.FreePort().ToString(), "--supervisor", "alice,bob,carol,dave,erin,frank,gina,hal,ivy,kim,lou,max,nina,ctanna,ctbert,ctcora,ctdirk,remy,wkana,wkbert,pia,rita,pcana,pcbert,sam,ntann,ntben" });
                Server.Start();
            }

            public void Dispose()
            {
                Server.Dispose();
                ServicePointManager.ServerCertificateValidationCallback = _accept;
            }
        }

        private readonly Host _host;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "inventory" + Guid.NewGuid().ToString("N"));

        public InventoryTests(Host host)
        {
            _host = host;
            System.IO.Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            DORLERIAConfiguration.Reset();
            try { System.IO.Directory.Delete(_dir, true); } catch (IOException) { }
        }


        private string _location;

        private DORLERIAShellProgram Start()
        {
            DORLERIAConfiguration.Reset();
            DORLERIAConfiguration.ContainerLocation = _dir;
            DORLERIAConfiguration.SecurityDirectory = _dir;
            var port = global::Security.Tests.BRIVOTEC.AdapterTests.FreePort();
            _location = $"http://127.0.0.1:{port}/";

            var shell = new DORLERIAShellProgram();
            shell.CommandLineParameters.ServerClass = "Applications.Chat.ChatServer";
            shell.CommandLineParameters.ServerAddress = "127.0.0.1";
            shell.CommandLineParameters.ServerPort = port.ToString();
            shell.CommandLineParameters.RemoteShellPort = "0";
            shell.CommandLineParameters.ApplicationMountPath = "applications/chat";
            shell.RunCmdl("-v --background -a chat --rsh");
            return shell;
        }

        private JObject Post(string json)
        {
            var request = (HttpWebRequest)WebRequest.Create(_location);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = 120000;
            var body = Encoding.UTF8.GetBytes(json);
            using (var s = request.GetRequestStream())
            {
                s.Write(body, 0, body.Length);
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }

        /// <summary>Posts a command and checks it completed (199) with an item of the given type.</summary>
        private JObject Done(string json, string resulttype)
        {
            var result = Post(json);
            Assert.True(199 == (int)result["Status"], json + ": " + result);
            Assert.Contains(result["Items"], i => ((string)i["$type"]).EndsWith("." + resulttype));
            return result;
        }

        private static string Run(DORLERIAShellProgram shell, string command)
        {
            var r = shell.Execute(new ShellCommandParameters { CommandText = command, WantOutput = true, NoThrow = true });
            Assert.True(r.Error == null, command + ": " + r.Error);
            return r.Content;
        }

        private void SignIn(DORLERIAShellProgram shell, string user)
        {
            Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-login\",\"UserName\":\"" + user + "\",\"Password\":\"pw\"}", "SessionStatusResult");
            Assert.True(shell.Workspace.InventoryReady.Wait(TimeSpan.FromSeconds(90)), "inventory of " + user + " not ready");
        }

        [Fact]
        public void TheInventoryMountsAgainstTheHostAfterSignInAndAgainAfterARestart()
        {
            using (var shell = Start())
            {
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-create\",\"UserName\":\"alice\",\"Password\":\"pw\",\"Repository\":\"" + _host.Server.Location + "\"}", "SecurityStatusCollection");
                SignIn(shell, "alice");

                var session = Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"session-status\"}", "SessionStatusResult");
                Assert.True((bool)session["Items"].First()["IsInventoryAvailable"]);
                Assert.Contains("quasadex:workspace:alice", Run(shell, "lscol"));
                Run(shell, "write @/notes.txt kept across a restart");
            }

            using (var shell = Start())
            {
                SignIn(shell, "alice");
                Assert.Contains("kept across a restart", Run(shell, "cat @/notes.txt"));
            }
        }

        [Fact]
        public void TheInventorysReadJobsAnswerTheirResultsAndAPathThatDoesNotExistItsError()
        {
            using (var shell = Start())
            {
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-create\",\"UserName\":\"bob\",\"Password\":\"pw\",\"Repository\":\"" + _host.Server.Location + "\"}", "SecurityStatusCollection");
                SignIn(shell, "bob");

                Done("{\"$type\":\"ChatReadCommand\",\"Action\":\"contact-listing\"}", "ContactCollection");
                // the signed-in user's contact entry holds the user's manifest, so the user is listed as an identity
                var identities = Done("{\"$type\":\"ChatReadCommand\",\"Action\":\"identity-listing\"}", "ContactCollection");
                Assert.Contains(identities["Items"].Single()["Records"], r => ((string)r["UPN"]).StartsWith("bob/"));
                Done("{\"$type\":\"ChatReadCommand\",\"Action\":\"mount-table-listing\"}", "MountStatusCollection");
                Done("{\"$type\":\"ChatReadCommand\",\"Action\":\"dashboard-listing\"}", "WorkspaceBucketCollection");
                Done("{\"$type\":\"ChatReadCommand\",\"Action\":\"notification-listing\"}", "NotificationCollection");
                Done("{\"$type\":\"ChatReadCommand\",\"Action\":\"message-listing\"}", "MessageCollection");
                Done("{\"$type\":\"MountCommand\",\"Action\":\"mount-status\"}", "MountResult");

                var missing = Post("{\"$type\":\"ChatReadCommand\",\"Action\":\"contact-listing\",\"LogicalPath\":\"@/no/such/folder\"}");
                Assert.Equal(900, (int)missing["Status"]);
                Assert.Contains("E4496-26", missing["Items"].Single().ToString());
                // a target without a manifest, and a voucher inquiry without a location, answer their error codes
                var nomanifest = Post("{\"$type\":\"ChatReadCommand\",\"Action\":\"comment-listing\",\"LogicalPath\":\"@/contacts\"}");
                Assert.Equal(900, (int)nomanifest["Status"]);
                Assert.Contains("E4625-11", nomanifest["Items"].Single().ToString());
                var novoucher = Post("{\"$type\":\"RepositoryVoucherCommand\",\"Action\":\"voucher-inquiry\"}");
                Assert.Equal(900, (int)novoucher["Status"]);
                Assert.Matches("\"Message\": \"E\\d{4}-\\d{2}: ", novoucher["Items"].Single().ToString());
            }
        }

        [Fact]
        public void TheShellsDataCommandsAnswerOnTheInventoryAndItsMountTableMountsAgainAfterARestart()
        {
            var files = Path.Combine(_dir, "files");
            System.IO.Directory.CreateDirectory(files);
            using (var shell = Start())
            {
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-create\",\"UserName\":\"nina\",\"Password\":\"pw\",\"Repository\":\"" + _host.Server.Location + "\"}", "SecurityStatusCollection");
                SignIn(shell, "nina");

                // a persistent mount goes into the inventory's mount table, which the chat lists too
                Run(shell, "mount file://" + files + "/ -f files -p");
                Assert.Contains("file://", Run(shell, "lscol -m"));
                Assert.Contains("file://" + files, Done("{\"$type\":\"ChatReadCommand\",\"Action\":\"mount-table-listing\"}", "MountStatusCollection").ToString());
                Assert.Contains("\"Ready\"", Run(shell, "colstat"));
                Assert.Contains(_host.Server.Location, Run(shell, "replstat @"));
                Assert.Contains("CPK", Run(shell, "colsec @"));
                Run(shell, "push");
                Run(shell, "pull");
                // the host lists what the collection's storage group retains (what the push retained)
                Assert.Matches("D5054-14: Repository +[1-9]", Run(shell, "purge"));
                // an option the command does not have and a collection that does not exist answer errors
                var option = shell.Execute(new ShellCommandParameters { CommandText = "ps -i", WantOutput = true, NoThrow = true });
                Assert.Contains("E4520-09", option.Error.Message);
                var nocollection = shell.Execute(new ShellCommandParameters { CommandText = "colstat /no/such", WantOutput = true, NoThrow = true });
                Assert.Contains("E4948-06", nocollection.Error.Message);
                // a push to a repository the collection has no replicator for, and a mount path without a URI (a new one the host has not)
                var norepository = shell.Execute(new ShellCommandParameters { CommandText = "push file:///no/such", WantOutput = true, NoThrow = true });
                Assert.Contains("E4271-20", norepository.Error.Message);
                var nouri = shell.Execute(new ShellCommandParameters { CommandText = "mount -f /nouri", WantOutput = true, NoThrow = true });
                Assert.Contains("E4539-15", nouri.Error.Message);
                // the failed mount's entry stays listed, as failed
                Assert.Contains("Failed", Run(shell, "lscol"));

                // a notification the contact acquirer captures is stored in the inventory and listed
                Post("{\"$type\":\"NotificationIndication\",\"Kind\":\"quasadex:c5117-03?u=frank\",\"Instance\":\"frank-1\"}");
                Assert.True(SpinWait.SpinUntil(() => Done("{\"$type\":\"ChatReadCommand\",\"Action\":\"notification-listing\"}", "NotificationCollection").ToString().Contains("frank-1"), 10000));
                // the host answers a voucher inquiry with the user's limits
                Done("{\"$type\":\"RepositoryVoucherCommand\",\"Action\":\"voucher-inquiry\",\"VoucherCode\":\"ABCD-1234\"}", "RepositoryVoucherResult");
                // a value of the wrong kind is answered as other bad input is
                var filtering = Post("{\"$type\":\"ChatReadCommand\",\"Action\":\"contact-listing\",\"Filtering\":\"abc\"}");
                Assert.Equal(900, (int)filtering["Status"]);
                Assert.Contains("E4341-13", filtering["Items"].Single().ToString());
            }

            using (var shell = Start())
            {
                SignIn(shell, "nina");
                Assert.Contains("/files", Run(shell, "lscol"));
            }
        }

        [Fact]
        public void AFileOfTheInventoryReadsBackFromTheHostAfterPurgeAllEmptiedTheLocalStreamCache()
        {
            using (var shell = Start())
            {
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-create\",\"UserName\":\"pia\",\"Password\":\"pw\",\"Repository\":\"" + _host.Server.Location + "\"}", "SecurityStatusCollection");
                SignIn(shell, "pia");
                Run(shell, "write @/kept.txt read again from the host");
                Run(shell, "push");
                Run(shell, "purge -all");
                // the stream is downloaded again as the signed-in user (anonymously the host refused it, E4914-04)
                Assert.Contains("read again from the host", Run(shell, "cat @/kept.txt"));
            }
        }

        [Fact]
        public void ALogoutDuringTheMountAndAnotherUsersSignInLeaveTheSignedInUsersInventoryMounted()
        {
            using (var shell = Start())
            {
                foreach (var user in new[] { "kim", "lou", "max" })
                {
                    Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-create\",\"UserName\":\"" + user + "\",\"Password\":\"pw\",\"Repository\":\"" + _host.Server.Location + "\"}", "SecurityStatusCollection");
                }
                // the logout comes while kim's inventory mounts
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-login\",\"UserName\":\"kim\",\"Password\":\"pw\"}", "SessionStatusResult");
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-logout\"}", "SessionStatusResult");

                SignIn(shell, "lou");
                Assert.Contains("quasadex:workspace:lou", Run(shell, "lscol"));
                // another user's sign-in without a logout
                SignIn(shell, "max");
                var collections = Run(shell, "lscol");
                Assert.Contains("quasadex:workspace:max", collections);
                Assert.DoesNotContain("quasadex:workspace:lou", collections);
            }
        }

        [Fact]
        public void ANotificationCapturedRightBeforeTheSignOutStaysInItsOwnersInventory()
        {
            using (var shell = Start())
            {
                CreateAndSignIn(shell, "ntben");
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-logout\"}", "SessionStatusResult");
                CreateAndSignIn(shell, "ntann");
                Post("{\"$type\":\"NotificationIndication\",\"Kind\":\"quasadex:c5117-03?u=ntben\",\"Instance\":\"ntann-1\"}");
                string Listed() => Done("{\"$type\":\"ChatReadCommand\",\"Action\":\"notification-listing\"}", "NotificationCollection").ToString();
                Assert.True(SpinWait.SpinUntil(() => Listed().Contains("ntann-1"), 10000));
                // signed out before the store's 3-s save: the close saves it into ntann's inventory, not the next user's
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-logout\"}", "SessionStatusResult");
                SignIn(shell, "ntben");
                Thread.Sleep(4000);
                Assert.DoesNotContain("ntann-1", Listed());
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-logout\"}", "SessionStatusResult");
                SignIn(shell, "ntann");
                Assert.Contains("ntann-1", Listed());
            }
        }

        [Fact]
        public void ACollectionMountedAgainWhileItsEarlierMountStillUnmountsMountsAsANewEntry()
        {
            var files = Path.Combine(_dir, "files");
            System.IO.Directory.CreateDirectory(files);
            using (var shell = Start())
            {
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-create\",\"UserName\":\"remy\",\"Password\":\"pw\",\"Repository\":\"" + _host.Server.Location + "\"}", "SecurityStatusCollection");
                SignIn(shell, "remy");
                Run(shell, "mount file://" + files + "/ -f files");
                var earlier = shell.Workspace.OpenCollection(new[] { "files" });

                // the earlier entry unmounts (as a close's unmount waits on its replicators) while the same URI mounts again
                var unmount = shell.Workspace.UnMount(earlier);
                var again = shell.Workspace.Mount(earlier.CollectionURI, earlier.Parameters);
                Assert.True(again.Wait(TimeSpan.FromSeconds(60)), "mount again not completed");
                Assert.True(unmount.Wait(TimeSpan.FromSeconds(60)), "unmount not completed");
                Assert.NotSame(earlier, again.Result);
                Assert.Same(again.Result, shell.Workspace.OpenCollection(new[] { "files" }));
            }
        }

        /// <summary>Counts the host's notifications that found a replicator closed (W4035-06).</summary>
        private class NotifiedWhenClosed : global::Common.Logging.ILogFollower
        {
            public int Count;

            public void Submit(global::Common.Logging.ILogMessage log, global::Common.Logging.LogMessageSubmitOptions options)
            {
                if (log.Header.Contains("W4035-06") && log.Header.Contains("[NotifyEvent]") && log.Header.Contains("[Closed]")) Interlocked.Increment(ref Count);
            }
        }

        [Fact]
        public void AClosedReplicatorIsNoLongerNotifiedByTheHost()
        {
            var closed = new NotifiedWhenClosed();
            global::Common.Logging.LogContext.Default.AddFollower(closed);
            using (var shell = Start())
            {
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-create\",\"UserName\":\"rita\",\"Password\":\"pw\",\"Repository\":\"" + _host.Server.Location + "\"}", "SecurityStatusCollection");
                SignIn(shell, "rita");
                Run(shell, "write @/notes.txt pushed at the close");
                // the close's last push attaches to the inventory's anchor, of which the host then notifies its listeners
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-logout\"}", "SessionStatusResult");
                SignIn(shell, "rita");
                Assert.False(SpinWait.SpinUntil(() => closed.Count > 0, 5000));
            }
        }

        /// <summary>The inventories that follow the notification dispatcher's app events.</summary>
        private static object[] Following()
        {
            var type = typeof(global::DORLERIA.Notifications.NotificationDispatcher);
            var dispatcher = type.GetProperty("Instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            var handlers = (Delegate)type.GetField("_appevent", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(dispatcher);
            return handlers?.GetInvocationList().Select(d => d.Target).OfType<global::DORLERIA.Collections.InventoryManager>().ToArray<object>() ?? new object[0];
        }

        [Fact]
        public void AnInventoryClosedAtTheSignOutNoLongerFollowsNotifications()
        {
            var before = Following();
            using (var shell = Start())
            {
                CreateAndSignIn(shell, "gina");
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-logout\"}", "SessionStatusResult");
                SignIn(shell, "gina");
                Assert.Single(Following().Except(before));
            }
        }

        [Fact]
        public void TwoMessagesPostedOnTheRecipientsChannelAreBothListed()
        {
            using (var shell = Start())
            {
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-create\",\"UserName\":\"wkbert\",\"Password\":\"pw\",\"Repository\":\"" + _host.Server.Location + "\"}", "SecurityStatusCollection");
                SignIn(shell, "wkbert");
                var upn = (string)Done("{\"$type\":\"ChatReadCommand\",\"Action\":\"identity-listing\"}", "ContactCollection")["Items"].Single()["Records"].Single()["UPN"];
                Run(shell, "publish -u");
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-logout\"}", "SessionStatusResult");

                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-create\",\"UserName\":\"wkana\",\"Password\":\"pw\",\"Repository\":\"" + _host.Server.Location + "\"}", "SecurityStatusCollection");
                SignIn(shell, "wkana");
                foreach (var name in new[] { "first", "second" })
                {
                    var message = ",\"AccessControl\":{\"Entries\":[{\"UserName\":\"" + upn + "\",\"Permission\":\"recipient\"}]},\"DisplayName\":\"" + name + "\",\"Content\":\"" + name + "\"}";
                    var draft = Done("{\"$type\":\"ChatWriteCommand\",\"Action\":\"message-update\",\"LogicalPath\":\"chat:message-drafts\"" + message, "ChatWriteResult");
                    Done("{\"$type\":\"ChatWriteCommand\",\"Action\":\"message-send\",\"LogicalPath\":\"" + (string)draft["Items"].First()["Destination"] + "\"" + message, "ChatWriteResult");
                }
                // a posting on a path outside any collection answers its error
                var nowhere = Post("{\"$type\":\"ChatWriteCommand\",\"Action\":\"chat-item\",\"LogicalPath\":\"/no/such\",\"Content\":\"x\"}");
                Assert.Contains("E4560-11", nowhere["Items"].Single().ToString());
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-logout\"}", "SessionStatusResult");

                SignIn(shell, "wkbert");
                Assert.True(SpinWait.SpinUntil(() => Done("{\"$type\":\"ChatReadCommand\",\"Action\":\"message-listing\"}", "MessageCollection")["Items"].Single()["Messages"].Count() == 2, 30000));
            }
        }

        /// <summary>
        /// The recipient publishes his user manifest, the sender adds him as a contact and sends him a message
        /// ("hello"); the sender stays signed in.
        /// </summary>
        private void SendAMessage(DORLERIAShellProgram shell, string recipient, string sender, string content)
        {
            Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-create\",\"UserName\":\"" + recipient + "\",\"Password\":\"pw\",\"Repository\":\"" + _host.Server.Location + "\"}", "SecurityStatusCollection");
            SignIn(shell, recipient);
            var upn = (string)Done("{\"$type\":\"ChatReadCommand\",\"Action\":\"identity-listing\"}", "ContactCollection")["Items"].Single()["Records"].Single()["UPN"];
            Run(shell, "publish -u");
            Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-logout\"}", "SessionStatusResult");

            Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-create\",\"UserName\":\"" + sender + "\",\"Password\":\"pw\",\"Repository\":\"" + _host.Server.Location + "\"}", "SecurityStatusCollection");
            SignIn(shell, sender);
            Run(shell, "publish -u");
            var uri = (string)Done("{\"$type\":\"ChatManifestCommand\",\"Action\":\"contact-lookup\",\"LogicalPath\":\"" + upn + "\"}", "ContactRecord")["Items"].First()["WorkspaceURI"];
            Done("{\"$type\":\"ChatWriteCommand\",\"Action\":\"contact-add\",\"LogicalPath\":\"@/contacts\",\"Argument\":\"" + uri + "\"}", "ChatWriteResult");
            var message = ",\"AccessControl\":{\"Entries\":[{\"UserName\":\"" + upn + "\",\"Permission\":\"recipient\"}]},\"DisplayName\":\"hello\",\"Content\":\"" + content + "\"}";
            var draft = Done("{\"$type\":\"ChatWriteCommand\",\"Action\":\"message-update\",\"LogicalPath\":\"chat:message-drafts\"" + message, "ChatWriteResult");
            Done("{\"$type\":\"ChatWriteCommand\",\"Action\":\"message-send\",\"LogicalPath\":\"" + (string)draft["Items"].First()["Destination"] + "\"" + message, "ChatWriteResult");
        }

        [Fact]
        public void TheRecipientOfAMessageSignsInInALaterRunListsAndReadsIt()
        {
            using (var shell = Start())
            {
                SendAMessage(shell, "dave", "carol", "hello dave");
                var sent = Done("{\"$type\":\"ChatReadCommand\",\"Action\":\"message-listing\"}", "MessageCollection")["Items"].Single()["Messages"].Single();
                Assert.Equal("Sent", (string)sent["MessageDisposition"]);
            }

            using (var shell = Start())
            {
                SignIn(shell, "dave");
                var listed = Done("{\"$type\":\"ChatReadCommand\",\"Action\":\"message-listing\"}", "MessageCollection")["Items"].Single()["Messages"].Single();
                Assert.Equal("hello", (string)listed["DisplayName"]);
                Assert.StartsWith("carol/", (string)listed["Sender"]);
                // the sender published his user manifest without a display name: "ml" names him by his UPN
                var ml = Run(shell, "ml");
                Assert.Contains("|hello", ml);
                Assert.Contains("|" + (string)listed["Sender"], ml);
                var view = Done("{\"$type\":\"ChatReadCommand\",\"Action\":\"message-view\",\"PublicationIdentifier\":\"" + (string)listed["PublicationIdentifier"] + "\"}", "ChatReadResult");
                Assert.Equal("body.html", (string)view["Items"].Single()["BaseItem"]["MainContentURI"]);
                Assert.Contains("hello dave", Run(shell, "cat /" + (string)listed["WorkspaceURI"] + "/body.html"));
            }
        }

        [Fact]
        public void TheRecipientReadsAMessageInThePublicationCacheAfterPurgeEmptiedItsLocalStreams()
        {
            using (var shell = Start())
            {
                SendAMessage(shell, "pcbert", "pcana", "hello pcbert");
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-logout\"}", "SessionStatusResult");
                SignIn(shell, "pcbert");
                JToken listed = null;
                Assert.True(SpinWait.SpinUntil(() => (listed = Done("{\"$type\":\"ChatReadCommand\",\"Action\":\"message-listing\"}", "MessageCollection")["Items"].Single()["Messages"].FirstOrDefault()) != null, 30000));
                // the publication cache's streams leave the local stream cache: the body is downloaded again as the
                // recipient (anonymously the host refused it, E4914-04, and the read answered E5015-17)
                Run(shell, "purge ~ -all");
                Assert.Contains("hello pcbert", Run(shell, "cat /" + (string)listed["WorkspaceURI"] + "/body.html"));
            }
        }

        [Fact]
        public void AFolderPublishedToTheHostListsItsPublicationAndIsRecalledRightAway()
        {
            var files = Path.Combine(_dir, "pub");
            System.IO.Directory.CreateDirectory(files);
            File.WriteAllText(Path.Combine(files, "a.txt"), "alpha");
            using (var shell = Start())
            {
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-create\",\"UserName\":\"sam\",\"Password\":\"pw\",\"Repository\":\"" + _host.Server.Location + "\"}", "SecurityStatusCollection");
                SignIn(shell, "sam");
                // the chat's listing tells the host is writable for its supervisor, as the publish finds it
                var listed = Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"repository-listing\",\"Repository\":\"" + _host.Server.Location + "\"}", "RepositoryCollection");
                Assert.True((bool)listed["Items"].First()["Status"].Single(r => (string)r["Location"] == _host.Server.Location)["IsWritable"], listed.ToString());

                Run(shell, "mount file://" + files + "/ -f /pub");
                Run(shell, "publish /pub -t SharedFolder -d SamsFolder -r " + _host.Server.Location);
                // the mount's manifest entry was read before the publish wrote manifest.xml
                Assert.Contains("Published", Run(shell, "ps /pub"));
                Assert.Contains("recalled", Run(shell, "recall /pub"));
            }
        }
    }
}

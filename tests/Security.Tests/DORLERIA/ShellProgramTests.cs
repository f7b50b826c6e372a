using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DORLERIA;
using DORLERIA.Configuration;
using DORLERIA.Shell;
using DORLERIA.Shell.Data;
using DORLERIA.Web.DAV;
using Xunit;

namespace Security.Tests.DORLERIA
{
    /// <summary>
    /// The application server the shell tests start: the DAV web server as it is.
    /// </summary>
    public class ShellTestServer : AONDAVWebServer
    {
        public ShellTestServer(ICollectionManager manager) : base(manager) { }
    }

    /// <summary>
    /// One shell started as the host starts it ("-v --background -a chat --rsh"), on free loopback
    /// ports, with its containers in a directory of its own.
    /// </summary>
    public class ShellFixture : IDisposable
    {
        public DORLERIAShellProgram Shell { get; }
        public CommandLineParameters Actual { get; }
        public string Directory { get; }
        public int ServerPort { get; }

        public ShellFixture()
        {
            Directory = Path.Combine(Path.GetTempPath(), "shell" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(Directory);
            DORLERIAConfiguration.Reset();
            DORLERIAConfiguration.ContainerLocation = Directory;
            DORLERIAConfiguration.SecurityDirectory = Directory;

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            ServerPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Shell = new DORLERIAShellProgram();
            Shell.CommandLineParameters.ServerClass = typeof(ShellTestServer).FullName;
            Shell.CommandLineParameters.ServerAddress = "127.0.0.1";
            Shell.CommandLineParameters.ServerPort = ServerPort.ToString();
            Shell.CommandLineParameters.RemoteShellPort = "0";
            Shell.CommandLineParameters.ApplicationMountPath = "applications/chat";
            Actual = Shell.RunCmdl("-v --background -a chat --rsh");
        }

        public void Dispose()
        {
            Shell.Dispose();
            DORLERIAConfiguration.Reset();
            try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
        }
    }

    public class ShellProgramTests : IClassFixture<ShellFixture>
    {
        private readonly ShellFixture _f;

        public ShellProgramTests(ShellFixture f) { _f = f; }

        [Fact]
        public void CommandLineStartsTheServerTheRemoteShellAndMountsTheApplication()
        {
            Assert.True(_f.Actual.Verbose && _f.Actual.Background && _f.Actual.RemoteShell);
            Assert.Equal("chat", _f.Actual.Application);
            Assert.True(_f.Shell.Verbose);

            Assert.True(_f.Shell.Server.IsRunning);
            Assert.Equal($"http://127.0.0.1:{_f.ServerPort}/", _f.Shell.Server.Location);
            Assert.Same(_f.Shell.Workspace, _f.Shell.Server.Collections);

            var listing = _f.Shell.Execute(new ShellCommandParameters { CommandText = "collection-listing", WantOutput = true });
            Assert.Contains("applications/chat", listing.Content);
        }

        [Fact]
        public void ServerAnswersTheMountedApplicationsMainPageAtTheRoot()
        {
            using (var client = new System.Net.WebClient())
            {
                var page = client.DownloadString(_f.Shell.Server.Location + "applications/chat/index.html");
                Assert.Contains("<title>SyroTix</title>", page);
                // The workspace activates the mounted application (its main content the default document) off the mount.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => _f.Shell.Workspace.DefaultDocument != null, 15000));
                Assert.Equal(page, client.DownloadString(_f.Shell.Server.Location));
            }
        }

        [Fact]
        public void ListingNamesEachObjectByItsPathAndItsEntityTagAnswersAConditionalGet()
        {
            var request = (HttpWebRequest)WebRequest.Create(_f.Shell.Server.Location + "applications/chat/");
            request.Method = "PROPFIND";
            request.Headers["Depth"] = "1";
            string listing;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream())) listing = reader.ReadToEnd();
            Assert.Contains("<D:href>/applications/chat</D:href>", listing);
            Assert.Contains("<D:href>/applications/chat/index.html</D:href>", listing);

            var etag = System.Text.RegularExpressions.Regex.Match(listing, "index.html</D:href>.*?<D:getetag>([^<]+)<").Groups[1].Value;
            var get = (HttpWebRequest)WebRequest.Create(_f.Shell.Server.Location + "applications/chat/index.html");
            get.Headers["If-None-Match"] = "\"" + etag + "\"";
            var error = Assert.Throws<WebException>(() => get.GetResponse().Dispose());
            Assert.Equal(HttpStatusCode.NotModified, ((HttpWebResponse)error.Response).StatusCode);
        }

        [Fact]
        public void AFolderIsListedAsACollection()
        {
            var request = (HttpWebRequest)WebRequest.Create(_f.Shell.Server.Location + "applications/chat/");
            request.Method = "PROPFIND";
            request.Headers["Depth"] = "0";
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                Assert.Matches("<D:resourcetype>\\s*<D:collection\\s*/>", reader.ReadToEnd());
        }

        [Fact]
        public void ALockTakenOverDavIsKnownInAnIfHeader()
        {
            Func<string, string, string, string> send = (method, header, body) =>
            {
                using (var client = new TcpClient())
                {
                    client.ReceiveTimeout = 30000;
                    client.Connect(IPAddress.Loopback, _f.ServerPort);
                    var bytes = Encoding.ASCII.GetBytes(method + " /applications/chat/manifest.xml HTTP/1.1\r\nHost: h\r\n" + header + "Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body);
                    client.GetStream().Write(bytes, 0, bytes.Length);
                    return new StreamReader(client.GetStream()).ReadToEnd();
                }
            };
            const string lockinfo = "<?xml version=\"1.0\"?><D:lockinfo xmlns:D=\"DAV:\"><D:lockscope><D:exclusive/></D:lockscope><D:locktype><D:write/></D:locktype></D:lockinfo>";
            var granted = send("LOCK", "", lockinfo);
            var token = System.Text.RegularExpressions.Regex.Match(granted, "<D:locktoken><D:href>([^<]+)<").Groups[1].Value;
            Assert.StartsWith("HTTP/1.1 200", granted);
            // A second exclusive lock waits for the first, and is refused once the wait times out.
            Assert.StartsWith("HTTP/1.1 423", send("LOCK", "", lockinfo));

            // The held token passes the precondition, and the read-only application collection refuses the write.
            Assert.StartsWith("HTTP/1.1 403", send("PUT", "If: (<" + token + ">)\r\n", "x"));
            Assert.StartsWith("HTTP/1.1 412", send("PUT", "If: (<" + token + "X>)\r\n", "x"));
        }

        [Fact]
        public void CommandListingNamesEveryCommand()
        {
            var r = _f.Shell.Execute(new ShellCommandParameters { CommandText = "command-listing", WantOutput = true });
            Assert.Null(r.Error);
            Assert.Contains("command-listing", r.Content);
            Assert.Contains("CollectionMountInstruction", r.Content);
            Assert.Contains("HelpInstruction", r.Content);
        }

        [Fact]
        public void UnknownCommandIsAnsweredWithAnError()
        {
            var r = _f.Shell.Execute(new ShellCommandParameters { CommandText = "no-such-command", NoThrow = true, WantOutput = true });
            Assert.NotNull(r.Error);
            Assert.Contains("E4837-28", r.Error.Message);
            Assert.False(r.SessionTerminated);
        }

        [Fact]
        public void HelpPrintsTheEmbeddedHelpText()
        {
            var r = _f.Shell.Execute(new ShellCommandParameters { CommandText = "help", WantOutput = true });
            Assert.Contains("DORLERIA shell commands", r.Content);
        }

        [Fact]
        public void HelpForAnAliasPrintsItsCommandsText()
        {
            var r = _f.Shell.Execute(new ShellCommandParameters { CommandText = "help mount", WantOutput = true });
            Assert.StartsWith("collection-mount | mount", r.Content);
            Assert.Contains("-f <path>", r.Content);
        }

        [Fact]
        public void CopyOfAFileIntoALocalDirectoryKeepsItsNameAndLeavesAnExistingCopy()
        {
            var target = Path.Combine(_f.Directory, "copied");
            System.IO.Directory.CreateDirectory(target);
            var copy = "copy applications/chat/index.html -l " + target;
            _f.Shell.Execute(new ShellCommandParameters { CommandText = copy });
            Assert.True(File.Exists(Path.Combine(target, "index.html")));
            Assert.Contains("E5120-12", _f.Shell.Execute(new ShellCommandParameters { CommandText = copy, NoThrow = true }).Error.Message);
        }

        [Fact]
        public void ArchiveWritesTheFilesOfTheInputPathsOnly()
        {
            var zip = Path.Combine(_f.Directory, "index.zip");
            _f.Shell.Execute(new ShellCommandParameters { CommandText = "archive applications/chat/index.html -l -o " + zip });
            using (var archive = System.IO.Compression.ZipFile.OpenRead(zip))
            {
                Assert.Equal("applications/chat/index.html", Assert.Single(archive.Entries).FullName);
            }
        }

        [Fact]
        public void ChecksumWithContentCheckFailsWhenAFilesContentNoLongerMatchesItsDigest()
        {
            var file = Path.Combine(_f.Directory, "checked", "a.txt");
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "first");
            var checksum = new ShellCommandParameters { CommandText = "checksum -l checked -cc", NoThrow = true, WantOutput = true };
            // A local path is taken from the current directory.
            var cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = _f.Directory;
            try
            {
                var r = _f.Shell.Execute(checksum);
                Assert.Null(r.Error);
                Assert.Contains("D5053-08: checked 1 stream(s).", r.Content);

                // The content changes while its write time stays, so the digest stored for it is stale.
                var written = File.GetLastWriteTimeUtc(file);
                File.WriteAllText(file, "other");
                File.SetLastWriteTimeUtc(file, written);
                Assert.Contains("E5053-09", _f.Shell.Execute(checksum).Error?.Message);
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
        }

        [Fact]
        public void RemoteShellLineIsAnsweredWithTheCommandOutput()
        {
            var port = ((IPEndPoint)_f.Shell.RemoteShell.Listener.LocalEndpoint).Port;
            using (var client = new TcpClient())
            {
                client.ReceiveTimeout = 30000;
                client.Connect(IPAddress.Loopback, port);
                var stream = client.GetStream();
                var writer = new StreamWriter(stream) { NewLine = "\r\n", AutoFlush = true };
                var reader = new StreamReader(stream);

                writer.WriteLine("status");
                Assert.Contains("D4810-12: actual parameters", reader.ReadLine());
            }
        }
    }
}

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DORLERIA.Collections.Data;
using DORLERIA.Configuration;
using DORLERIA.Shell;
using DORLERIA.Shell.Data;
using Xunit;

namespace Security.Tests.DORLERIA
{
    /// <summary>
    /// A repository-stored collection in the shell as the host starts it: mounted without a
    /// repository (the shell's mount asks for one, which only a CUBE host gives), its files
    /// written, listed and read back through the shell's commands, its tables through "sql", and
    /// the same after the shell is started again on the same directories.
    /// </summary>
    public class StoredCollectionTests : IDisposable
    {
        private const string CollectionURI = "quasadex:collection:STOREDCOLLECTIONTEST";

        static StoredCollectionTests() => global::Security.Tests.SOLDATRA.LibraryDistribution.Initialize();

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "stored" + Guid.NewGuid().ToString("N"));

        public StoredCollectionTests() => Directory.CreateDirectory(_dir);

        public void Dispose()
        {
            DORLERIAConfiguration.Reset();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private DORLERIAShellProgram Start()
        {
            DORLERIAConfiguration.Reset();
            DORLERIAConfiguration.ContainerLocation = _dir;
            DORLERIAConfiguration.SecurityDirectory = _dir;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var shell = new DORLERIAShellProgram();
            shell.CommandLineParameters.ServerClass = typeof(ShellTestServer).FullName;
            shell.CommandLineParameters.ServerAddress = "127.0.0.1";
            shell.CommandLineParameters.ServerPort = port.ToString();
            shell.CommandLineParameters.RemoteShellPort = "0";
            shell.CommandLineParameters.ApplicationMountPath = "applications/chat";
            shell.RunCmdl("-v --background -a chat --rsh");
            return shell;
        }

        private static string Run(DORLERIAShellProgram shell, string command)
        {
            var r = shell.Execute(new ShellCommandParameters { CommandText = command, WantOutput = true, NoThrow = true });
            Assert.True(r.Error == null, command + ": " + r.Error);
            return r.Content;
        }

        private static void Mount(DORLERIAShellProgram shell)
        {
            shell.Workspace.Mount(CollectionURI, new CollectionMountParameters { MountPath = "stored" }).Wait();
        }

        [Fact]
        public void FilesWrittenIntoAStoredCollectionAreListedReadAndQueriedAlsoAfterARestart()
        {
            using (var shell = Start())
            {
                Run(shell, "user-create alice secret");
                Run(shell, "login alice secret");
                Mount(shell);
                // The collection's container lies under the workspace's container location.
                Assert.NotEmpty(Directory.GetFiles(_dir, "*", SearchOption.AllDirectories));

                Run(shell, "mkdir stored/docs");
                Run(shell, "write stored/docs/a.txt first file");
                Run(shell, "write stored/docs.txt second file");

                Assert.Contains("a.txt", Run(shell, "ls stored/docs"));
                Assert.Contains("first file", Run(shell, "cat stored/docs/a.txt"));
                Assert.Contains("a.txt", Run(shell, "info stored/docs/a.txt"));
                var sql = Run(shell, "sql -c stored SELECT ItemPath, Kind FROM DORLERIA_CHANGE WHERE IsCurrent = 1");
                Assert.Contains("docs/a.txt", sql);
                Assert.Contains("docs.txt", sql);
            }

            using (var shell = Start())
            {
                Run(shell, "login alice secret");
                Mount(shell);
                Assert.Contains("a.txt", Run(shell, "ls stored/docs"));
                Assert.Contains("second file", Run(shell, "cat stored/docs.txt"));
                Assert.Contains("docs/a.txt", Run(shell, "sql -c stored SELECT ItemPath FROM DORLERIA_CHANGE"));
            }
        }
    }
}

// The CUBE repository host of the project, DRATAVEL.Network.DRATAVELWebServer, started on its own: its database on VDB
// in a data directory (the connection string as CUBEConfigurationExtensions builds it), its local cache beside it, and
// its identity (the TLS certificate it serves https with) from a PFX through SecuritySource; a PFX made at first start
// by the project's own certificate builder when none is given. Initialize installs the schema and starts the jobs.
// Start: mono hosts/CubeHost/bin/Debug/net48/CubeHost.exe [--data <directory>] [--address 127.0.0.1] [--port 4712]
//        [--certificate <file.pfx>[:plain:<password>]] [--supervisor <user names>]
using System;
using System.IO;
using System.Net;
using System.Threading;
using Common;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DRATAVEL.Configuration;
using DRATAVEL.Network;
using DRATAVEL.Security;
using Security;

namespace Hosts.CubeHost
{
    public static class CubeHostProgram
    {
        /// <summary>
        /// The PFX made at first start when no certificate is given, in the data directory.
        /// </summary>
        public const string CertificateFileName = "cube-host.pfx";

        public static void Main(string[] args)
        {
            // the host's log on its console
            Common.Logging.LogContext.Default.AddFollower(new Common.Logging.ConsoleLogFollower());
            using (var server = CreateServer(args))
            {
                server.Start();
                Console.WriteLine("CUBE host " + server.Location + " running (database " + server.ConnectionString + ").");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// The host with the settings of the arguments; the data directory is made where missing.
        /// </summary>
        public static DRATAVELWebServer CreateServer(string[] args)
        {
            var p = new CUBEConfigurationParameters
            {
                DatabaseProvider = "VDB",
                DatabaseCatalogName = "CUBE",
                DataDirectory = "cube-data",
                RepositoryLocalIPAddress = "127.0.0.1",
                RepositoryLocalHttpPort = "4712",
            };
            new VersatileCommandLineParser()
                .WithOptionRule(1, a => p.DataDirectory = a[0], "--data")
                .WithOptionRule(1, a => p.RepositoryLocalIPAddress = a[0], "--address")
                .WithOptionRule(1, a => p.RepositoryLocalHttpPort = a[0], "--port")
                .WithOptionRule(1, a => p.ServerCertificate = a[0], "--certificate")
                .WithOptionRule(1, a => p.Supervisor = a[0], "--supervisor")
                .Parse(args);

            Directory.CreateDirectory(Path.Combine(p.GetWorkingDirectory(), p.DataDirectory));
            p.DataDirectory = p.GetDataDirectory();
            p.LocalCacheDirectory = Path.Combine(p.DataDirectory, "cache");

            var server = new DRATAVELWebServer
            {
                Address = IPAddress.Parse(p.RepositoryLocalIPAddress),
                Port = int.Parse(p.RepositoryLocalHttpPort),
                ConnectionString = p.GetConnectionString(false),
                LocalCacheDirectory = p.LocalCacheDirectory,
                SecuritySource = HostCertificateLoader.ConvertCertificateSource(p.ServerCertificate ?? CreateCertificate(p.DataDirectory)),
            };
            if (p.Supervisor != null)
            {
                server.SupervisorNames = p.Supervisor;
            }
            return server;
        }

        /// <summary>
        /// The host's own PFX in the data directory (made on first use, without a password), in the form
        /// HostCertificateLoader reads.
        /// </summary>
        private static string CreateCertificate(string directory)
        {
            var filename = Path.Combine(directory, CertificateFileName);
            if (!File.Exists(filename))
            {
                new PfxProtectionService().CreateCredential(new CredentialParameters
                {
                    Name = "localhost",
                    FileName = filename,
                    Password = PasswordFactory.FromPlainText(null),
                });
                Console.WriteLine("M4712-01: CUBE host certificate " + filename + " created.");
            }
            return filename;
        }
    }
}

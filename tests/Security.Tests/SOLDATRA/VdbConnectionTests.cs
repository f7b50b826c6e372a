using System;
using System.IO;

using SOLDATRA;
using SOLDATRA.Client;
using SOLDATRA.Exceptions;

using Xunit;

namespace Security.Tests.SOLDATRA
{
    public class VdbConnectionTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "vdb-" + Guid.NewGuid().ToString("N"));

        public VdbConnectionTests() => Directory.CreateDirectory(_dir);

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void WithoutTheNativeLibraryOpeningIsRefusedAsUnavailable()
        {
            // The installer's source location on this machine (nothing serves it there), so the
            // library is not fetched from its built-in server.
            LibraryInstaller.CustomDistributionURL = LibraryInstaller.CustomDistributionURL ?? "http://127.0.0.1:1/libdb/";
            using (var connection = new VdbConnection("Provider=VDB;Data Source=" + _dir + ";Initial Catalog=TEST"))
            {
                var ex = Assert.ThrowsAny<Exception>(() =>
                {
                    connection.Open();
                    var command = connection.CreateCommand();
                    command.CommandText = "SELECT 1";
                    command.ExecuteNonQuery();
                });
                // The engine fails on the missing library, and the command is refused naming it.
                Assert.Contains("Failed(" + nameof(DatabaseLibraryUnavailableException) + ")", ex.Message);
            }
        }
    }
}

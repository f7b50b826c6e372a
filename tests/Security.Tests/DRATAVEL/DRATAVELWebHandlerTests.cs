using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

using Common;
using Communication.Server.HTTP;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Caching;
using DRATAVEL;
using DRATAVEL.Data;
using DRATAVEL.Exceptions;
using DRATAVEL.Jobs;
using DRATAVEL.Network;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Publisher;
using DRATAVEL.Security;
using DRATAVEL.SQL;

using Security.Context;

using Xunit;

namespace Security.Tests.DRATAVEL
{
    /// <summary>
    /// The web handler of a CUBE host on the project's HTTP server (127.0.0.1), answering the client:
    /// the database is a connection that answers each procedure with given records, the local
    /// stream repository a temporary directory.
    /// </summary>
    public class DRATAVELWebHandlerTests
    {
        /// <summary>
        /// Anonymous callers may read; authenticated ones may do everything.
        /// </summary>
        class Dispatcher : IWebDispatcher
        {
            public readonly DRATAVELDatabaseAccessorTests.Connection Db = new DRATAVELDatabaseAccessorTests.Connection();
            public DRATAVELWebServer Server => null;
            public DRATAVELWebConfiguration Configuration { get; } = new DRATAVELWebConfiguration();
            public ISecurityContext Security => null;
            public ILocalStreamRepository LSR { get; set; }
            public CUBE4453JobManager JobManager => null;
            public ICUBE4981PublisherService Publisher => null;
            public INotificationManager Notifications { get; } = new DRATAVELDatabaseAccessorTests.Hub();
            public string[] Services => new string[0];
            public void Initialize() { }
            public IDbConnection GetConnection() => Db;
            public IDRATAVELDA GetDatabaseAccessor(IAuthorizationTicket ticket = null) => new DRATAVELDatabaseAccessor(() => Db, ticket, Notifications);
            public bool CheckAccess(IAuthorizationTicket ticket, PermissionLevel level) =>
                ticket.IsAuthenticated || level == PermissionLevel.ContentRead || level == PermissionLevel.AttachmentRead;
            public bool CheckAccess(IAuthorizationTicket ticket, PermissionLevel level, SignerReference signer) => CheckAccess(ticket, level);
            public void InvalidateAccess(string[] usernames) { }
            public void SetSupervisorAccess(IEnumerable<string> names) { }
        }

        class Token : IAccessTokenFactory
        {
            public Task<string> GetToken() => Task.FromResult("t");
        }

        [Fact]
        public async Task TheHostStoresServesAndRefusesAsItsRulesSay()
        {
            var directory = Path.Combine(Path.GetTempPath(), "cube-host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var dispatcher = new Dispatcher { LSR = new LocalStreamRepository(directory) };
            dispatcher.Db.Answers["CUBE_P_AuthCheck"] = new[] { DRATAVELDatabaseAccessorTests.Rows("UserName,SessionIdentifier,KeyIdentifier", new object[] { 15, "carol", "s2", "" }) };

            try
            {
                using (var server = new HttpServer { Address = IPAddress.Loopback, Port = 0 })
                {
                    server.Start();
                    server.AddHandlerMapping("/", new DRATAVELWebHandler(dispatcher));
                    var location = "http://127.0.0.1:" + server.Port + "/";
                    var anonymous = new CubeHttpClient { Location = location };
                    var carol = new CubeHttpClient { Location = location, TokenFactory = new Token() };
                    var content = new byte[] { 1, 2, 3, 4 };

                    // writing takes an authenticated caller
                    await Assert.ThrowsAsync<CubeAuthenticationException>(() => anonymous.Put(new MemoryStream(content)));

                    var key = await carol.Put(new MemoryStream(content));
                    Assert.Equal(content.ToSHA256(), key);
                    Assert.Contains(dispatcher.Db.Calls, c => c.StartsWith("CUBE_P_ContentReport") && c.Contains("UserName=carol"));

                    // anyone may read it back
                    Assert.True(await anonymous.Head(key));
                    Assert.False(await anonymous.Head(new byte[32]));
                    using (var stream = await anonymous.Get(key))
                    {
                        var read = new MemoryStream();
                        stream.CopyTo(read);
                        Assert.Equal(content, read.ToArray());
                    }

                    Assert.Equal("carol", (await carol.Status()).UPN);
                    Assert.Equal("anonymous", (await anonymous.Status()).UPN);

                    // a request the host refuses comes back as its error indication
                    var error = await Assert.ThrowsAsync<CubeClientException>(() => carol.Query(new QueryRequest()));
                    Assert.StartsWith("E", error.ResponseText);

                    // over the web socket, the host's request dispatcher answers the same requests
                    using (var socket = new CubeHttpClient { Location = location, TokenFactory = new Token(), UseWebSocket = true })
                    {
                        Assert.Equal("carol", (await socket.Status()).UPN);
                        error = await Assert.ThrowsAsync<CubeClientException>(() => socket.Query(new QueryRequest()));
                        Assert.StartsWith("E", error.ResponseText);
                        Assert.Equal("carol", (await socket.Status()).UPN);
                    }
                }
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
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
            public INotificationManager Notifications { get; set; } = new DRATAVELDatabaseAccessorTests.Hub();
            public string[] Services => new string[0];
            public void Initialize() { }
            public IDbConnection GetConnection() => Db;
            public IDRATAVELDA GetDatabaseAccessor(IAuthorizationTicket ticket = null) => new DRATAVELDatabaseAccessor(() => Db, ticket, Notifications);
            public bool AnonymousReads = true;
            public bool CheckAccess(IAuthorizationTicket ticket, PermissionLevel level) =>
                ticket.IsAuthenticated || AnonymousReads && (level == PermissionLevel.ContentRead || level == PermissionLevel.AttachmentRead);
            public bool CheckAccess(IAuthorizationTicket ticket, PermissionLevel level, SignerReference signer) => CheckAccess(ticket, level);
            public void InvalidateAccess(string[] usernames) { }
            public void SetSupervisorAccess(IEnumerable<string> names) { }
        }

        class Token : IAccessTokenFactory
        {
            readonly string _token;
            public Token(string token = "t") { _token = token; }
            public Task<string> GetToken() => Task.FromResult(_token);
        }

        /// <summary>
        /// The host verifies each signed attachment against the signer's certificate (as its
        /// database finds it): the signed one is attached, a changed copy of it refused.
        /// </summary>
        [Fact]
        public async Task TheHostAttachesASignedAttachmentAndRefusesAChangedOne()
        {
            var certificate = AttachmentSignatureTests.SelfSigned();
            var dispatcher = new Dispatcher { LSR = new LocalStreamRepository(Path.GetTempPath()) };
            dispatcher.Db.Answers["CUBE_P_AuthCheck"] = new[] { DRATAVELDatabaseAccessorTests.Rows("UserName,SessionIdentifier,KeyIdentifier", new object[] { 15, "carol", "s2", "K" }) };
            dispatcher.Db.Answers["CUBE_P_CertificateLookup"] = new[] { DRATAVELDatabaseAccessorTests.Rows("CertificateType,Encoded,UserName,KeyIdentifier", new object[] { 13, "X.509", certificate.RawData, "carol", "K" }) };
            var anchor = Enumerable.Repeat((byte)9, 32).ToArray();
            var content = new byte[] { 5, 6, 7 };
            var now = DateTime.UtcNow;
            dispatcher.Db.Answers["CUBE_P_Attach"] = new[] { DRATAVELDatabaseAccessorTests.Rows("ContentKey,InsertTime,UpdateTime,ContentType,ContentIndex,Content,Disposition", new object[] { 1, content.ToSHA256(), now, now, "text/plain", "1", DBNull.Value, 1 }) };

            var signed = new AttachParameters { ActionCode = AttachAction.WriteSigned, Content = content, ContentKey = content.ToSHA256(), ContentType = "text/plain", Index = "1" };
            signed.Signature = new AttachmentSignatureFormatter(new X509AttachmentSigner(certificate))
                .ComputeSignature(new SignerReference { UserName = "carol", KeyIdentifier = "K" }, new AttachmentToBeSigned(anchor, signed), default(DateTime));
            var changed = signed.Clone();
            changed.Index = "2";

            using (var server = new HttpServer { Address = IPAddress.Loopback, Port = 0 })
            {
                server.Start();
                server.AddHandlerMapping("/", new DRATAVELWebHandler(dispatcher));
                var carol = new CubeHttpClient { Location = "http://127.0.0.1:" + server.Port + "/", TokenFactory = new Token() };

                var attached = await carol.Attach(anchor, signed, changed);

                Assert.Equal(AttachDisposition.Inserted, attached.Results[0].Disposition);
                Assert.Equal(AttachDisposition.Failed, attached.Results[1].Disposition);
                Assert.StartsWith("E4509-32", attached.Results[1].ErrorMessage);
                Assert.Single(dispatcher.Db.Calls, c => c.StartsWith("CUBE_P_Attach("));
            }
        }

        /// <summary>
        /// The host's notification hub, telling when a receiver registers.
        /// </summary>
        class Hub : INotificationManager, IDisposable
        {
            readonly NotificationManager _manager = new NotificationManager();
            INotificationManager _hub => _manager;
            public void Dispose() => _manager.Dispose();
            public readonly TaskCompletionSource<string> Registered = new TaskCompletionSource<string>();
            public void RegisterReceiver(INotificationReceiver receiver) { _hub.RegisterReceiver(receiver); Registered.TrySetResult(receiver.UserName); }
            public void CloseReceiver(INotificationReceiver receiver) => _hub.CloseReceiver(receiver);
            public void SendNotification(NotificationIndication indication) => _hub.SendNotification(indication);
        }

        /// <summary>
        /// A subscriber's notification listener (the client's web socket to the host) hears of an
        /// attachment that another user makes to the anchor.
        /// </summary>
        [Fact]
        public async Task ASubscriberHearsOfAnAttachmentToItsAnchor()
        {
            using (var hub = new Hub())
            {
                var dispatcher = new Dispatcher { LSR = new LocalStreamRepository(Path.GetTempPath()), Notifications = hub };
                dispatcher.Db.Answer = (procedure, parameters) => procedure == "CUBE_P_AuthCheck"
                    ? new[] { DRATAVELDatabaseAccessorTests.Rows("UserName,SessionIdentifier,KeyIdentifier", new object[] { 15, (string)parameters["AccessToken"].Value, "s", "" }) }
                    : null;
                var anchor = Enumerable.Repeat((byte)8, 32).ToArray();
                var now = DateTime.UtcNow;
                dispatcher.Db.Answers["CUBE_P_Attach"] = new[]
                {
                    DRATAVELDatabaseAccessorTests.Rows("ContentKey,InsertTime,UpdateTime,ContentType,ContentIndex,Content,Disposition", new object[] { 1, new byte[] { 2 }, now, now, "text/plain", "0", DBNull.Value, 1 }),
                    DRATAVELDatabaseAccessorTests.Rows("UserName", new object[] { 26, "bob" }),
                };

                using (var server = new HttpServer { Address = IPAddress.Loopback, Port = 0 })
                {
                    server.Start();
                    server.AddHandlerMapping("/", new DRATAVELWebHandler(dispatcher));
                    var location = "http://127.0.0.1:" + server.Port + "/";
                    var bob = new CubeHttpClient { Location = location, TokenFactory = new Token("bob") };
                    var carol = new CubeHttpClient { Location = location, TokenFactory = new Token("carol") };
                    var heard = new TaskCompletionSource<byte[]>();

                    using (var listener = await bob.CreateNotificationListener("i-1"))
                    {
                        listener.AnchorAttachment += (sender, e) => heard.TrySetResult(e.AnchorKey);
                        Assert.Same(hub.Registered.Task, await Task.WhenAny(hub.Registered.Task, Task.Delay(15000)));
                        Assert.Equal("bob", hub.Registered.Task.Result);

                        await carol.Attach(anchor, new AttachParameters { ActionCode = AttachAction.Attach, Content = new byte[] { 1 }, ContentType = "text/plain", Index = "0" });

                        Assert.Same(heard.Task, await Task.WhenAny(heard.Task, Task.Delay(15000)));
                        Assert.Equal(anchor, heard.Task.Result);
                    }
                }
            }
        }

        /// <summary>
        /// Subscribing to an anchor takes the right to read its attachments.
        /// </summary>
        [Fact]
        public async Task ASubscriptionTakesReadAccess()
        {
            var dispatcher = new Dispatcher { LSR = new LocalStreamRepository(Path.GetTempPath()), AnonymousReads = false };
            var anchor = Enumerable.Repeat((byte)7, 32).ToArray();

            using (var server = new HttpServer { Address = IPAddress.Loopback, Port = 0 })
            {
                server.Start();
                server.AddHandlerMapping("/", new DRATAVELWebHandler(dispatcher));
                var anonymous = new CubeHttpClient { Location = "http://127.0.0.1:" + server.Port + "/" };

                await Assert.ThrowsAsync<CubeAuthenticationException>(() => anonymous.Subscribe(new SubscribeRequest().WithKeyToAdd(anchor)));
                Assert.DoesNotContain(dispatcher.Db.Calls, c => c.StartsWith("CUBE_P_Subscribe"));
            }
        }

        static HttpWebResponse Call(string method, string location, string authorization, string contenttype = null, byte[] body = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(location);
            request.Method = method;
            if (authorization != null) request.Headers["Authorization"] = authorization;
            if (body != null)
            {
                request.ContentType = contenttype;
                using (var s = request.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            try { return (HttpWebResponse)request.GetResponse(); }
            catch (WebException error) when (error.Response != null) { return (HttpWebResponse)error.Response; }
        }

        static byte[] Read(HttpWebResponse response)
        {
            var bytes = new MemoryStream();
            using (var s = response.GetResponseStream()) s.CopyTo(bytes);
            return bytes.ToArray();
        }

        /// <summary>
        /// The AUTH exchange (A4282-01) against the host, step by step as the web authentication
        /// client takes it (its PKCS #7 form of the certificate cannot be made under Mono, so the
        /// certificate goes alone): the challenge, the secret for the certificate's key, the token for
        /// its verifier; the client's requests with that token then run for its user.
        /// </summary>
        [Fact]
        public async Task ACertificateIsExchangedForTheHostsToken()
        {
            var dispatcher = new Dispatcher { LSR = new LocalStreamRepository(Path.GetTempPath()) };
            string issued = null;
            byte[] registered = null, certified = null;
            dispatcher.Db.Answer = (procedure, parameters) =>
            {
                switch (procedure)
                {
                    case "CUBE_P_CertificateRegister":
                        certified = (byte[])parameters["Content"].Value;
                        return new[] { DRATAVELDatabaseAccessorTests.Rows("CertificateID,KeyIdentifier", new object[] { 13, 1, parameters["KeyIdentifier"].Value }) };
                    case "CUBE_P_AuthRequest":
                        issued = (string)parameters["AccessToken"].Value;
                        registered = (byte[])parameters["Verifier"].Value;
                        return null;
                    case "CUBE_P_AuthValidate":
                        return registered.SequenceEqual((byte[])parameters["Verifier"].Value)
                            ? new[] { DRATAVELDatabaseAccessorTests.Rows("AccessToken,ExpiresIn", new object[] { 14, issued, 3600 }) }
                            : null;
                    case "CUBE_P_AuthCheck":
                        return issued != null && issued == (string)parameters["AccessToken"].Value
                            ? new[] { DRATAVELDatabaseAccessorTests.Rows("UserName,SessionIdentifier,KeyIdentifier", new object[] { 15, "dave", "s3", "" }) }
                            : null;
                }
                return null;
            };

            using (var server = new HttpServer { Address = IPAddress.Loopback, Port = 0 })
            {
                server.Start();
                server.AddHandlerMapping("/", new DRATAVELWebHandler(dispatcher));
                var location = "http://127.0.0.1:" + server.Port + "/";
                var certificate = AttachmentSignatureTests.SelfSigned();

                // 1) the challenge
                var challenge = Call("GET", location + "AUTH", null);
                Assert.Equal(HttpStatusCode.Unauthorized, challenge.StatusCode);
                Assert.Equal("A4282-01", challenge.Headers["WWW-Authenticate"]);

                // 2) the certificate with the client's nonce; the secret comes encrypted for its key
                var nonce = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
                var accepted = Call("POST", location + "AUTH", "A4282-01 " + nonce.ToBase32(), "x-application/x509-certificate", certificate.RawData);
                Assert.Equal(HttpStatusCode.Accepted, accepted.StatusCode);
                Assert.Equal(certificate.RawData, certified);
                byte[] verifier;
                using (var rsa = certificate.GetRSAPrivateKey())
                    verifier = rsa.Decrypt(Read(accepted), System.Security.Cryptography.RSAEncryptionPadding.Pkcs1).ToSHA256();

                // 3) the verifier for the token; a wrong verifier gets none
                Assert.Equal(HttpStatusCode.Forbidden, Call("GET", location + "AUTH", "A4282-01 " + new byte[32].ToBase32()).StatusCode);
                var token = new global::Security.OAuth.WebAuthenticationSerializer().DeserializeToken(new MemoryStream(Read(Call("GET", location + "AUTH", "A4282-01 " + verifier.ToBase32()))));
                Assert.Equal(issued, token.access_token);

                var client = new CubeHttpClient { Location = location, TokenFactory = new Token(token.access_token) };
                Assert.Equal("dave", (await client.Status()).UPN);
            }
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
                    Assert.Equal(new[] { new byte[32] }, await anonymous.Head(new[] { key, new byte[32] }));
                    using (var stream = await anonymous.Get(key))
                    {
                        var read = new MemoryStream();
                        stream.CopyTo(read);
                        Assert.Equal(content, read.ToArray());
                    }

                    Assert.Equal("carol", (await carol.Status()).UPN);
                    Assert.Equal("anonymous", (await anonymous.Status()).UPN);

                    // an authenticated write needs a signature; an attach goes to the database
                    var anchor = Enumerable.Repeat((byte)9, 32).ToArray();
                    var now = DateTime.UtcNow;
                    dispatcher.Db.Answers["CUBE_P_Attach"] = new[] { DRATAVELDatabaseAccessorTests.Rows("ContentKey,InsertTime,UpdateTime,ContentType,ContentIndex,Content,Disposition", new object[] { 1, content.ToSHA256(), now, now, "text/plain", "0", DBNull.Value, 1 }) };
                    var attached = await carol.Attach(anchor,
                        new AttachParameters { ActionCode = AttachAction.Write, Content = content, ContentType = "text/plain", Index = "0" },
                        new AttachParameters { ActionCode = AttachAction.Attach, Content = content, ContentType = "text/plain", Index = "0" });
                    Assert.Equal(anchor, attached.AnchorKey);
                    Assert.Equal(AttachDisposition.Failed, attached.Results[0].Disposition);
                    Assert.StartsWith("E4688-06", attached.Results[0].ErrorMessage);
                    Assert.Equal(AttachDisposition.Inserted, attached.Results[1].Disposition);
                    Assert.Single(dispatcher.Db.Calls, c => c.StartsWith("CUBE_P_Attach("));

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

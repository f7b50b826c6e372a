using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

using Applications.Chat;

using global::DORLERIA.Collections;
using global::DORLERIA.Configuration;
using global::DORLERIA.Security;

using Newtonsoft.Json.Linq;

using Security.Tests.BRIVOTEC;

using Stubs.DigidService;

using Xunit;

namespace Security.Tests.Chat
{
    /// <summary>
    /// The DIGID sign-in against the e-ID stand-in on loopback: the token handler's handshake brings the browser
    /// back to /?flow=digid with the user; digid-login signs in with the credential the store holds, once the
    /// password opens it, and digid-voucher decrypts the voucher code the authority sends to its certificate.
    /// </summary>
    public class DigidTests
    {
        private static HttpWebResponse Get(string location)
        {
            var request = (HttpWebRequest)WebRequest.Create(location);
            request.AllowAutoRedirect = false;
            return (HttpWebResponse)request.GetResponse();
        }

        private static JObject Post(string location, string json)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return JObject.Parse(client.UploadString(location, json));
            }
        }

        /// <summary>
        /// Follows the stand-in's sign-in to the program's /__token; answers the user name the program was given.
        /// </summary>
        private static string SignIn(DigidServiceStub digid, string login)
        {
            string token;
            using (var response = Get(digid.Address + "signin?user=" + login))
            {
                Assert.Equal(HttpStatusCode.SeeOther, response.StatusCode);
                token = response.Headers["Location"];
            }

            Assert.StartsWith(digid.Program + "__token?hsurl=", token);

            using (var response = Get(token))
            {
                Assert.Equal(HttpStatusCode.SeeOther, response.StatusCode);
                var location = response.Headers["Location"];
                Assert.StartsWith("/?flow=digid&", location);
                var query = HttpUtility.ParseQueryString(location.Substring(2));
                Assert.Equal(digid.Address + "scm4653", query["ServiceURI"]);
                return query["UserName"];
            }
        }

        [Fact]
        public void TheTokenHandlersHandshakeSignsTheUserInAtTheStandIn()
        {
            using (var workspace = new DORLERIAWorkspace())
            using (var server = new ChatServer(workspace) { Address = IPAddress.Loopback, Port = 0 })
            {
                server.Start();
                using (var digid = new DigidServiceStub(AdapterTests.FreePort(), $"http://127.0.0.1:{server.Port}/", TextWriter.Null))
                {
                    var user = SignIn(digid, "alice");
                    Assert.StartsWith("alice/", user);

                    var status = Post($"http://127.0.0.1:{server.Port}/", "{\"$type\":\"ChatStatusCommand\",\"Action\":\"digid-status\",\"UserName\":\"" + user + "\"}");
                    var result = status["Items"].Single();
                    Assert.Equal(digid.Address + "ca", (string)result["ServiceURI"]);
                }
            }
        }

        [Fact]
        public void DigidLoginSignsInWithTheStoredCredentialOnceItsPasswordOpensItAndGetsItsVoucher()
        {
            using (var workspace = new DORLERIAWorkspace())
            using (var server = new ChatServer(workspace) { Address = IPAddress.Loopback, Port = 0 })
            {
                server.Start();
                var location = $"http://127.0.0.1:{server.Port}/";
                using (var digid = new DigidServiceStub(AdapterTests.FreePort(), location, TextWriter.Null))
                {
                    // The program trusts the stand-in's root as a file among its trusted roots.
                    Directory.CreateDirectory(PfxRootCertificates.Instance.TrustedRootsDirectory);
                    var root = Path.Combine(PfxRootCertificates.Instance.TrustedRootsDirectory, "digid-" + Guid.NewGuid().ToString("N") + ".cer");
                    File.WriteAllBytes(root, digid.Authority.RootCertificate);
                    PfxRootCertificates.Instance.Reload().Wait();
                    File.Delete(root);
                    digid.HoldCredential("dora", "secret", null, "dorleria:4656:main");
                    var user = SignIn(digid, "dora");
                    string Command(string action, string password = null) =>
                        "{\"$type\":\"ChatStatusCommand\",\"Action\":\"" + action + "\",\"UserName\":\"" + user + "\"" + (password == null ? "" : ",\"Password\":\"" + password + "\"") + "}";

                    Post(location, Command("digid-status"));
                    var wrong = Post(location, Command("digid-password", "guess"));
                    Assert.True((bool)wrong["Items"].Single()["IsPasswordRequired"]);
                    var refused = Post(location, Command("digid-login"));
                    Assert.Equal(900, (int)refused["Status"]);
                    Assert.Contains("E4661-18", refused["Items"].Single().ToString());

                    Post(location, Command("digid-password", "secret"));
                    var login = Post(location, Command("digid-login"));
                    Assert.Equal(199, (int)login["Status"]);
                    Assert.Equal("dora", (string)login["Items"].Single()["ActiveUPN"]);

                    var voucher = Post(location, "{\"$type\":\"ChatStatusCommand\",\"Action\":\"digid-voucher\",\"UserName\":\"" + user + "\",\"Repository\":\"https://127.0.0.1:9/repository/\"}");
                    Assert.Matches("^[A-Z2-7]{16}$", (string)voucher["Items"].Single()["VoucherCode"]);

                    // a credential held with a repository: after its sign-in that is the user's home repository
                    digid.HoldCredential("dora", "secret", "https://127.0.0.1:9/repository/", "dorleria:4656:main");
                    Post(location, Command("digid-reset"));
                    Post(location, Command("digid-password", "secret"));
                    var home = Post(location, Command("digid-login"));
                    Assert.Equal("https://127.0.0.1:9/repository/", (string)home["Items"].Single()["HomeRepositoryURI"]);
                }
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

using Applications.Chat;

using global::DORLERIA.Collections;

using Newtonsoft.Json.Linq;

using Xunit;

namespace Security.Tests.Chat
{
    /// <summary>
    /// The chat server's JSON API on loopback: a command posted with its "$type" first is answered with its
    /// CommandResult (199, completed); a command the operation refuses with the error status (900) and the
    /// error as an item.
    /// </summary>
    public class ChatServerTests
    {
        private static JObject Post(string location, string json)
        {
            var request = (HttpWebRequest)WebRequest.Create(location);
            request.Method = "POST";
            request.ContentType = "application/json";
            var body = Encoding.UTF8.GetBytes(json);
            using (var s = request.GetRequestStream())
            {
                s.Write(body, 0, body.Length);
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                Assert.Equal("application/json", response.ContentType.Split(';')[0]);
                return JObject.Parse(reader.ReadToEnd());
            }
        }

        [Fact]
        public void ACommandIsAnsweredWithItsResultAndARefusedOneWithTheErrorStatus()
        {
            using (var workspace = new DORLERIAWorkspace())
            using (var server = new ChatServer(workspace) { Address = IPAddress.Loopback, Port = 0 })
            {
                server.Start();
                var location = $"http://127.0.0.1:{server.Port}/";

                var status = Post(location, "{\"$type\":\"ChatStatusCommand\",\"Action\":\"session-status\"}");
                Assert.Equal("QUASADEX.Commands.CommandResult", (string)status["$type"]);
                Assert.Equal(199, (int)status["Status"]);
                Assert.Contains(status["Items"], i => ((string)i["$type"]).EndsWith(".SessionStatusResult"));

                var refused = Post(location, "{\"$type\":\"ChatStatusCommand\",\"Action\":\"no-such-action\"}");
                Assert.Equal(900, (int)refused["Status"]);
                Assert.True((bool)refused["HasErrors"]);
                Assert.Contains("E4350-17", refused["Items"].Single().ToString());
            }
        }
    }
}

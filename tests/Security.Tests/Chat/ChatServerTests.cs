using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

using Applications.Chat;

using global::DORLERIA.Collections;
using global::DORLERIA.Collections.Data;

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

        /// <summary>
        /// A listing filtered by change time reports as its total the files that pass the filter, not all files.
        /// </summary>
        [Fact]
        public void AFilteredListingCountsOnlyTheFilesThatPassTheFilter()
        {
            var dir = Path.Combine(Path.GetTempPath(), "chatlisting-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                foreach (var name in new[] { "old.txt", "new1.txt", "new2.txt" })
                {
                    File.WriteAllText(Path.Combine(dir, name), name);
                }
                File.SetLastWriteTimeUtc(Path.Combine(dir, "old.txt"), new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc));

                using (var workspace = new DORLERIAWorkspace())
                using (var server = new ChatServer(workspace) { Address = IPAddress.Loopback, Port = 0 })
                {
                    workspace.Mount(new Uri(dir).AbsoluteUri, new CollectionMountParameters { MountPath = "files" }).Wait();
                    server.Start();

                    var listing = Post($"http://127.0.0.1:{server.Port}/", "{\"$type\":\"ChatReadCommand\",\"LogicalPath\":\"/files\",\"Pagination\":{\"Skip\":0,\"Top\":10},\"Filtering\":{\"Filters\":[{\"Property\":\"ChangeTimeAfter\",\"Condition\":\"2010-01-01\"}]}}");
                    var result = listing["Items"].Single();

                    Assert.Equal(2, result["Items"].Count());
                    Assert.Equal(2, (int)result["Pagination"]["Total"]);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// An upload form with a plain field beside its file writes the file; the field is no file.
        /// </summary>
        [Fact]
        public void AnUploadWithAFormFieldBesideTheFileWritesTheFile()
        {
            var dir = Path.Combine(Path.GetTempPath(), "chatupload-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                using (var workspace = new DORLERIAWorkspace())
                using (var server = new ChatServer(workspace) { Address = IPAddress.Loopback, Port = 0 })
                {
                    workspace.Mount(new Uri(dir).AbsoluteUri, new CollectionMountParameters { MountPath = "files" }).Wait();
                    server.Start();

                    var body = Encoding.UTF8.GetBytes("--b1\r\nContent-Disposition: form-data; name=\"note\"\r\n\r\nhello\r\n"
                        + "--b1\r\nContent-Disposition: form-data; name=\"file\"; filename=\"a.txt\"\r\nContent-Type: text/plain\r\n\r\nfile a\r\n--b1--\r\n");
                    var request = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{server.Port}/files");
                    request.Method = "POST";
                    request.ContentType = "multipart/form-data; boundary=b1";
                    using (var s = request.GetRequestStream())
                    {
                        s.Write(body, 0, body.Length);
                    }
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        var result = JObject.Parse(reader.ReadToEnd());
                        Assert.Equal(199, (int)result["Status"]);
                        Assert.Equal("a.txt", (string)result["Items"].Single()["Files"].Single()["DisplayName"]);
                    }
                    Assert.Equal("file a", File.ReadAllText(Path.Combine(dir, "a.txt")));
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// An image on this machine is not fetched through the image cache: the request naming it is refused and its
        /// server is not asked.
        /// </summary>
        [Fact]
        public void AnImageOnThisMachineIsNotFetchedThroughTheImageCache()
        {
            var port = global::Security.Tests.BRIVOTEC.AdapterTests.FreePort();
            var image = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            using (var workspace = new DORLERIAWorkspace())
            using (var server = new ChatServer(workspace) { Address = IPAddress.Loopback, Port = 0 })
            using (var listener = new HttpListener())
            {
                server.Start();
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                var served = System.Threading.Tasks.Task.Run(() =>
                {
                    var context = listener.GetContext();
                    context.Response.OutputStream.Write(image, 0, image.Length);
                    context.Response.Close();
                });
                var get = $"http://127.0.0.1:{server.Port}/__imagecache?uri=" + Uri.EscapeDataString($"http://127.0.0.1:{port}/a.png");

                Assert.ThrowsAny<WebException>(() => new WebClient().DownloadData(get));
                Assert.False(served.IsCompleted);
            }
        }
    }
}

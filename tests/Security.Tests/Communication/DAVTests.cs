using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

using Communication.Interfaces;
using Communication.Interfaces.DAV;
using Communication.Server.DAV;
using Communication.Server.DAV.Conditions.Elements;
using Communication.Server.DAV.Data;
using Communication.Server.HTTP;

using Xunit;

namespace Security.Tests.Communication
{
    public class DAVTests
    {
        /// <summary>
        /// Files in memory, one level deep; the entity tag counts the writes.
        /// </summary>
        private class MemoryFileSystem : IDAVFileSystemBinding2
        {
            public readonly Dictionary<string, string> Files = new Dictionary<string, string>();
            private readonly Dictionary<string, int> _versions = new Dictionary<string, int>();

            private class Entry : IDAVObject, IDAVStreamBinding
            {
                public MemoryFileSystem FS;
                public string[] Path { get; set; }
                public bool IsExisting => IsCollection || FS.Files.ContainsKey(Name);
                public bool IsFile => !IsCollection && IsExisting;
                public bool IsCollection => Path.Length == 0;
                public string ETag => IsFile ? "v" + FS._versions[Name] : null;
                public string ContentType => "text/plain";
                private string Name => string.Join("/", Path);
                public void Write(Stream input)
                {
                    FS.Files[Name] = new StreamReader(input).ReadToEnd();
                    FS._versions[Name] = FS._versions.TryGetValue(Name, out var v) ? v + 1 : 1;
                }
            }

            public MemoryFileSystem With(string name, string content)
            {
                Files[name] = content;
                _versions[name] = 1;
                return this;
            }

            public IDAVObject GetSingle(IEnumerable<string> path) => new Entry { FS = this, Path = path.ToArray() };
            public IDAVObject CreateFile(IDAVObject info) { With(string.Join("/", info.Path), ""); return info; }
            public IDAVStreamBinding GetStreamBinding(IDAVObject info, ILockToken acquiredlock) => (Entry)info;
            public async Task ReadContent(IDAVObject info, Stream output)
            {
                var bytes = Encoding.UTF8.GetBytes(Files[string.Join("/", info.Path)]);
                await output.WriteAsync(bytes, 0, bytes.Length);
            }
            public void CreateCollection(IDAVObject info) => throw new NotSupportedException();
            public void Delete(IDAVObject info) => throw new NotSupportedException();
            public void CopyMove(IDAVObject info, string[] destination, bool ismove) => With(string.Join("/", destination), Files[string.Join("/", info.Path)]);
            public void Unlock(IDAVObject info, string locktoken) => throw new NotSupportedException();
            public void GetContent(IDAVObject info, DAVContentFormat format, Stream output) => throw new NotSupportedException();
            public int? PropFindDepth;
            public DAVXmlDocument PropFind(IDAVObject info, DAVPropFindParameters parameters)
            {
                PropFindDepth = parameters.Depth;
                var document = new DAVXmlDocument();
                document.Initialize("multistatus");
                return document;
            }
            public DAVXmlDocument PropPatch(IDAVObject info, DAVPropPatchParameters parameters) => throw new NotSupportedException();
            public ILockToken Lock(IDAVObject info, DAVLockSpec spec, TimeSpan? timeout) => throw new NotSupportedException();

            /// <summary>
            /// One lock a file; a second request is refused (null).
            /// </summary>
            public readonly Dictionary<string, DAVLockSpec> Locks = new Dictionary<string, DAVLockSpec>();
            public Task<ILockToken> LockAsync(IDAVObject info, DAVLockSpec spec, TimeSpan? timeout)
            {
                var name = string.Join("/", info.Path);
                if (Locks.ContainsKey(name)) return Task.FromResult<ILockToken>(null);
                Locks[name] = spec;
                var token = new DAVLockToken(spec);
                _tokens.Add(token.Key);
                return Task.FromResult<ILockToken>(token);
            }
            private readonly HashSet<string> _tokens = new HashSet<string>();
            public bool IsLockAcquired(string token) => _tokens.Contains(token);
            public DAVXmlDocument LockDiscovery(IDAVObject info, ILockToken token)
            {
                var document = new DAVXmlDocument();
                var discovery = document.CreateDAVElement(document.Initialize("prop"), "lockdiscovery");
                if (token != null) document.CreateDAVElement(discovery, "activelock", null, a => document.CreateDAVElement(document.CreateDAVElement(a, "locktoken"), "href", token.Key));
                return document;
            }
        }

        [Fact]
        public void IfHeaderListsAreParsedAndEvaluated()
        {
            var condition = new DAVConditionParser().Parse("<http://h/a.txt> ([\"v1\"]) (Not <DAV:no-lock> <urn:uuid:181d4fae>)");

            var tagged = Assert.IsType<TaggedList>(condition.Lists.Single());
            Assert.Equal("http://h/a.txt", tagged.Resource.Value.Key);
            Assert.Equal(new[] { "urn:uuid:181d4fae" }, condition.GetStateTokens());

            Func<StateToken, bool> applies = r => true;
            Assert.True(condition.Evaluate("\"v1\"", t => false, applies));
            Assert.False(condition.Evaluate("\"v2\"", t => false, applies));
            Assert.True(condition.Evaluate("\"v2\"", t => t == "urn:uuid:181d4fae", applies));
            Assert.True(condition.Evaluate("\"v2\"", t => false, r => false));

            Assert.Throws<DAVException>(() => new DAVConditionParser().Parse("(<urn:x>"));
        }

        [Fact]
        public void RequestsGoToTheDefaultActionsAndAFailedPreconditionIs412()
        {
            var fs = new MemoryFileSystem().With("a.txt", "first");
            var handler = new DAVHandler4330 { FileSystem = fs };
            handler.AddCustomHandler("/__token", async context => { context.Response.StatusCode = 204; await Task.CompletedTask; });

            using (var server = new HttpServer { Address = IPAddress.Loopback, Port = 0 })
            {
                server.Start();
                server.AddHandlerMapping("/", handler);

                Func<string, (int, string)> send = request => Send(server, request);

                Assert.Equal((200, "first"), send("GET /a.txt HTTP/1.1\r\nHost: h\r\nConnection: close\r\n\r\n"));
                Assert.Equal(404, send("GET /b.txt HTTP/1.1\r\nHost: h\r\nConnection: close\r\n\r\n").Item1);
                Assert.Equal(204, send("GET /__token HTTP/1.1\r\nHost: h\r\nConnection: close\r\n\r\n").Item1);

                Assert.Equal(412, send("PUT /a.txt HTTP/1.1\r\nHost: h\r\nIf: ([\"v9\"])\r\nContent-Length: 6\r\nConnection: close\r\n\r\nsecond").Item1);
                Assert.Equal("first", fs.Files["a.txt"]);

                Assert.Equal(200, send("PUT /a.txt HTTP/1.1\r\nHost: h\r\nIf: ([\"v1\"])\r\nContent-Length: 6\r\nConnection: close\r\n\r\nsecond").Item1);
                Assert.Equal("second", fs.Files["a.txt"]);

                // A shared lock is taken as shared, and its token is sent back; a second lock is refused with 423.
                var lockinfo = "<?xml version=\"1.0\"?><D:lockinfo xmlns:D=\"DAV:\"><D:lockscope><D:shared/></D:lockscope><D:locktype><D:write/></D:locktype></D:lockinfo>";
                Func<string> lockrequest = () => "LOCK /a.txt HTTP/1.1\r\nHost: h\r\nContent-Length: " + lockinfo.Length + "\r\nConnection: close\r\n\r\n" + lockinfo;
                var granted = send(lockrequest());
                Assert.Equal(200, granted.Item1);
                Assert.Equal(DAVLockScope.Shared, fs.Locks["a.txt"].Scope);
                Assert.Matches("<D:href>quasadex:dav-lock:[A-Z0-9]{52}</D:href>", granted.Item2);
                Assert.Equal(423, send(lockrequest()).Item1);

                // A change under the held lock names its token in the If header; a token not held fails.
                var held = System.Text.RegularExpressions.Regex.Match(granted.Item2, "quasadex:dav-lock:[A-Z0-9]{52}").Value;
                Assert.Equal(200, send("PUT /a.txt HTTP/1.1\r\nHost: h\r\nIf: (<" + held + ">)\r\nContent-Length: 5\r\nConnection: close\r\n\r\nthird").Item1);
                Assert.Equal(412, send("PUT /a.txt HTTP/1.1\r\nHost: h\r\nIf: (<" + new DAVLockToken(new DAVLockSpec()).Key + ">)\r\nContent-Length: 5\r\nConnection: close\r\n\r\nfifth").Item1);
                Assert.Equal("third", fs.Files["a.txt"]);

                // A PROPFIND body (as DAV clients send one) keeps the Depth header.
                var propfind = "<?xml version=\"1.0\"?><D:propfind xmlns:D=\"DAV:\"><D:allprop/></D:propfind>";
                Assert.Equal(207, send("PROPFIND / HTTP/1.1\r\nHost: h\r\nDepth: 0\r\nContent-Length: " + propfind.Length + "\r\nConnection: close\r\n\r\n" + propfind).Item1);
                Assert.Equal(0, fs.PropFindDepth);
            }
        }

        private static (int, string) Send(HttpServer server, string request)
        {
            using (var client = new TcpClient())
            {
                client.ReceiveTimeout = 30000;
                client.Connect(IPAddress.Loopback, server.Port);
                var bytes = Encoding.ASCII.GetBytes(request);
                client.GetStream().Write(bytes, 0, bytes.Length);
                var text = new StreamReader(client.GetStream()).ReadToEnd();
                return (int.Parse(text.Split(' ')[1]), text.Substring(text.IndexOf("\r\n\r\n") + 4));
            }
        }

        [Fact]
        public void APutOfANewFileWithAFailedPreconditionCreatesNoFile()
        {
            var fs = new MemoryFileSystem();
            using (var server = new HttpServer { Address = IPAddress.Loopback, Port = 0 })
            {
                server.Start();
                server.AddHandlerMapping("/", new DAVHandler4330 { FileSystem = fs });

                Assert.Equal(412, Send(server, "PUT /b.txt HTTP/1.1\r\nHost: h\r\nIf: ([\"v9\"])\r\nContent-Length: 3\r\nConnection: close\r\n\r\nnew").Item1);
                Assert.False(fs.Files.ContainsKey("b.txt"));
            }
        }

        [Fact]
        public void CopyOntoAnExistingFileWithoutOverwriteHeaderReplacesIt()
        {
            var fs = new MemoryFileSystem().With("a.txt", "first").With("b.txt", "second");
            using (var server = new HttpServer { Address = IPAddress.Loopback, Port = 0 })
            {
                server.Start();
                server.AddHandlerMapping("/", new DAVHandler4330 { FileSystem = fs });

                Assert.Equal(204, Send(server, "COPY /a.txt HTTP/1.1\r\nHost: h\r\nDestination: http://h/b.txt\r\nConnection: close\r\n\r\n").Item1);
                Assert.Equal("first", fs.Files["b.txt"]);
            }
        }

        [Fact]
        public void LockWithAnInfiniteAndASecondsTimeoutIsGranted()
        {
            var fs = new MemoryFileSystem().With("a.txt", "first");
            using (var server = new HttpServer { Address = IPAddress.Loopback, Port = 0 })
            {
                server.Start();
                server.AddHandlerMapping("/", new DAVHandler4330 { FileSystem = fs });

                var lockinfo = "<?xml version=\"1.0\"?><D:lockinfo xmlns:D=\"DAV:\"><D:lockscope><D:exclusive/></D:lockscope><D:locktype><D:write/></D:locktype></D:lockinfo>";
                Assert.Equal(200, Send(server, "LOCK /a.txt HTTP/1.1\r\nHost: h\r\nTimeout: Infinite, Second-4100000000\r\nContent-Length: " + lockinfo.Length + "\r\nConnection: close\r\n\r\n" + lockinfo).Item1);
                Assert.True(fs.Locks.ContainsKey("a.txt"));
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Common;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Interfaces;
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.Namespaces;
using Xunit;

namespace Security.Tests.DORLERIA.Core
{
    public class WorkspaceTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task ZipCollectionIsMountedAndItsFileRead(bool fromfile)
        {
            var asm = typeof(DORLERIAWorkspace).Assembly;
            var uri = $"res4476:{asm.GetName().Name}:application.chat.ui.zip";
            var zipfile = Path.Combine(Path.GetTempPath(), "core-ui-" + Guid.NewGuid().ToString("N") + ".zip");
            if (fromfile)
            {
                using (var s = asm.GetManifestResourceStream("application.chat.ui.zip"))
                using (var f = File.Create(zipfile))
                    s.CopyTo(f);
                uri = new Uri(zipfile).AbsoluteUri;
            }
            try
            {
                using (var ws = new DORLERIAWorkspace())
                {
                    var entry = await ws.Mount(uri, new CollectionMountParameters { MountPath = "applications/chat" });

                    Assert.Equal(new[] { "applications", "chat" }, entry.PresentationPath);
                    Assert.False(entry.IsWritable);
                    using (var r = new StreamReader(ws.OpenRead(PathBuilder.Parse("applications/chat/index.html"))))
                        Assert.Contains("<html", r.ReadToEnd(), StringComparison.OrdinalIgnoreCase);
                }
            }
            finally
            {
                File.Delete(zipfile);
            }
        }

        [Fact]
        public async Task FileWrittenIntoADirectoryCollectionIsReadBackAndItsChangeSeen()
        {
            var dir = Path.Combine(Path.GetTempPath(), "core-ws-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                using (var ws = new DORLERIAWorkspace())
                {
                    NamespaceEventCode? mounted = null;
                    ws.CollectionChanged += (sender, e) => mounted = e.Code;
                    await ws.Mount(new Uri(dir).AbsoluteUri, new CollectionMountParameters { MountPath = "docs" });
                    Assert.Equal(NamespaceEventCode.CollectionMounted, mounted);

                    var path = PathBuilder.Parse("docs/note.txt").ToArray();
                    Assert.Null(ws.GetStats(out _, path));
                    using (var s = await ws.OpenFile(path, new FileOpenParameters { Mode = FileMode.Create, Access = FileAccess.Write }))
                    {
                        var bytes = Encoding.UTF8.GetBytes("hello");
                        s.Write(bytes, 0, bytes.Length);
                    }

                    Assert.Equal("hello", File.ReadAllText(Path.Combine(dir, "note.txt")));
                    var stats = ws.GetStats(out var container, path);
                    Assert.Equal(Template.file, stats?.Kind);
                    Assert.Equal(new[] { "docs" }, container.PresentationPath);
                    Assert.Contains(ws.Read(new ReadOptions(new[] { "docs" })).Elements, c => c.Name == "note.txt");
                    using (var r = new StreamReader(ws.OpenRead(path)))
                        Assert.Equal("hello", r.ReadToEnd());
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public async Task ReadBelowACollectionMountedInsideAnotherListsTheInnerCollection()
        {
            var outer = Path.Combine(Path.GetTempPath(), "core-outer-" + Guid.NewGuid().ToString("N"));
            var inner = Path.Combine(Path.GetTempPath(), "core-inner-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(outer);
            Directory.CreateDirectory(inner);
            File.WriteAllText(Path.Combine(inner, "inner.txt"), "inner");
            try
            {
                using (var ws = new DORLERIAWorkspace())
                {
                    await ws.Mount(new Uri(outer).AbsoluteUri, new CollectionMountParameters { MountPath = "docs" });
                    await ws.Mount(new Uri(inner).AbsoluteUri, new CollectionMountParameters { MountPath = "docs/sub" });

                    Assert.Contains(ws.Read(new ReadOptions(new[] { "docs", "sub" })).Elements, c => c.Name == "inner.txt");
                }
            }
            finally
            {
                Directory.Delete(outer, true);
                Directory.Delete(inner, true);
            }
        }

        [Fact]
        public async Task AMountedCollectionIsReadyAndNoLongerMounting()
        {
            using (var ws = new DORLERIAWorkspace())
            {
                var uri = $"res4476:{typeof(DORLERIAWorkspace).Assembly.GetName().Name}:application.chat.ui.zip";
                var entry = await ws.Mount(uri, new CollectionMountParameters { MountPath = "applications/chat" });

                Assert.True(entry.IsReady);
                Assert.False(entry.IsMounting);
            }
        }

        [Fact]
        public async Task FileAccessorClosedWhileOpeningEndsClosedAndReleasesItsLock()
        {
            var dir = Path.Combine(Path.GetTempPath(), "core-fa-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                using (var ws = new DORLERIAWorkspace())
                {
                    await ws.Mount(new Uri(dir).AbsoluteUri, new CollectionMountParameters { MountPath = "docs" });
                    var accessor = new SynchronizedFileAccessor(ws, "docs/table.xml");
                    var open = accessor.Open(true);
                    var close = accessor.Close();
                    await open;
                    await close;
                    Assert.False(accessor.IsOpen);

                    var again = ws.Lock(PathBuilder.Parse("docs/table.xml"), new LockParameters { Exclusive = true }).GetHandle();
                    Assert.True(again.Wait(3000), "lock still held");
                    Assert.True(again.Result.WasAcquired);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public async Task MountRecordRegisteredIsReadBackAndGoneOnceDeleted()
        {
            var dir = Path.Combine(Path.GetTempPath(), "core-mm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                using (var ws = new DORLERIAWorkspace())
                {
                    await ws.Mount(new Uri(dir).AbsoluteUri, new CollectionMountParameters { MountPath = "docs" });
                    var manager = new MountManager(new SynchronizedFileAccessor(ws, "docs/mount.xml"));
                    // waited, not awaited: a continuation would run on the manager's own thread, where Dispose waits on it
                    Assert.True(manager.Register(new MountTableRecord { CollectionURI = "file:///srv/shared/", MountPath = "shared", MountMode = MountMode.Automatic }).Wait(10000), "register not completed");
                    var record = manager.ReadMountRecords().Result.Single();
                    Assert.Equal("file:///srv/shared/", record.CollectionURI);
                    Assert.Equal("/shared", record.MountPath);
                    Assert.Equal(MountMode.Automatic, record.MountMode);

                    Assert.True(manager.Delete("file:///srv/shared/").Wait(10000), "delete not completed");
                    Assert.Empty(manager.ReadMountRecords().Result);
                    manager.Dispose();
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Theory]
        [InlineData("unknown:nothing", "E4339-31")]
        [InlineData("res4476:Security:no-such-resource.zip", "E4339-35")]
        public async Task CollectionThatCannotBeResolvedIsNotMounted(string uri, string code)
        {
            using (var ws = new DORLERIAWorkspace())
            {
                var error = await Assert.ThrowsAnyAsync<Exception>(() => ws.Mount(uri, new CollectionMountParameters { MountPath = "x" }));
                Assert.Contains(code, error.ToString());
                Assert.Null(ws.OpenCollection(new[] { "x" }));
                Assert.Throws<FileNotFoundException>(() => ws.OpenRead(new[] { "x", "index.html" }));
            }
        }
    }
}

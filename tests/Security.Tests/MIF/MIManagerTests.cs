using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using MIF;
using MIF.Data;
using MIF.Provider;
using MIF.Serialization;
using Xunit;

namespace Security.Tests.MIF
{
    public class MIManagerTests
    {
        private class EchoSource : IMISource
        {
            public MIQuery Last;

            public Task<MIResult> Query(MIQuery query)
            {
                Last = query;
                return Task.FromResult(new MIResult { Origin = "Echo" }
                    .WithRecordSet(MIRecordSetFactory.CreateCollection(new MICollection("Items"))));
            }
        }

        private static MIResult Query(params string[] path)
        {
            var task = MIManager.Instance.Query(new MIQuery(path));
            Assert.True(task.Wait(10000));
            return task.Result;
        }

        [Fact]
        public void AQueryIsRoutedByItsFirstNameToTheRegisteredSource()
        {
            var source = new EchoSource();
            MIManager.Instance.Register(source, new MISourceParameters { Key = "echo" }.WithTag("test"));
            try
            {
                var result = Query("echo", "Items");
                Assert.Equal("echo", result.ContainerPath);
                Assert.Equal("Echo", result.Results.Single().Origin);
                Assert.Equal(new[] { "Items" }, source.Last.Path.Select(s => s.Name));

                var component = Query("Sources").RecordSets.Single().Items.Cast<MIComponent>().Single(c => c.Key == "echo");
                Assert.Equal(new[] { "test" }, component.Tags);

                Assert.Equal(new[] { ".", "Collection" }, Query().RecordSets.Select(rs => rs.Path));
            }
            finally
            {
                MIManager.Instance.UnRegister(source);
            }

            Assert.DoesNotContain("echo", MIManager.Instance.Sources);
        }

        [Fact]
        public void ASourceRegisteredAgainUnderANewKeyIsRoutedByThatKey()
        {
            var source = new EchoSource();
            MIManager.Instance.Register(source, new MISourceParameters { Key = "echo-old" });
            MIManager.Instance.Register(source, new MISourceParameters { Key = "echo-new" });
            try
            {
                Assert.Equal("Echo", Query("echo-new", "Items").Results.Single().Origin);
                Assert.DoesNotContain("echo-old", MIManager.Instance.Sources);
            }
            finally
            {
                MIManager.Instance.UnRegister(source);
            }
        }

        [Fact]
        public void OnlySourcesAreRegisteredAndUnknownPathsFail()
        {
            Assert.Throws<ArgumentNullException>(() => MIManager.Instance.Register(null));
            Assert.Throws<ArgumentException>(() => MIManager.Instance.Register("not a source"));

            var failed = Assert.ThrowsAny<Exception>(() => Query("no-such-source"));
            Assert.Contains("E4109-04", failed.ToString());
        }

        [Fact]
        public void TheNamedPipeProviderAnswersStatusAndQueryFrames()
        {
            var serializer = new MISerializer();
            var provider = new MINamedPipeProvider();
            var source = new EchoSource();
            MIManager.Instance.Register(source, new MISourceParameters { Key = "piped" });
            provider.Start();
            try
            {
                using (var client = new NamedPipeClientStream(".", provider.PipeName, PipeDirection.InOut))
                {
                    client.Connect(10000);

                    var status = (MIStatus)Transact(client, serializer, new MIStatus());
                    Assert.Equal((MIStatusFlags.Provider, System.Diagnostics.Process.GetCurrentProcess().Id),
                        (status.Flags, status.ProcessID));

                    var result = (MIResult)Transact(client, serializer, new MIQuery("piped", "Items"));
                    var nested = result.Results.Single();
                    Assert.Equal("Echo", nested.Origin);
                    Assert.Equal("Collection", nested.RecordSets.Single().Path);
                }
            }
            finally
            {
                MIManager.Instance.UnRegister(source);
                provider.Dispose();
            }
        }

        private static object Transact(Stream pipe, MISerializer serializer, object message)
        {
            var request = new MemoryStream();
            serializer.SerializeFrame(message, request);
            pipe.Write(request.ToArray(), 0, (int)request.Length);
            pipe.Flush();

            var reply = new MemoryStream();
            var buffer = new byte[4096];
            while (!serializer.IsFrameComplete(reply))
            {
                int count = pipe.Read(buffer, 0, buffer.Length);
                Assert.True(count > 0);
                reply.Write(buffer, 0, count);
            }

            return serializer.DeserializeFrame(reply);
        }
    }
}

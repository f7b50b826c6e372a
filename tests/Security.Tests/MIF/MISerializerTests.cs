using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MIF;
using MIF.Data;
using MIF.Data.RecordSets;
using MIF.Exceptions;
using MIF.Reader;
using MIF.Serialization;
using Xunit;

namespace Security.Tests.MIF
{
    public class MISerializerTests
    {
        public class SampleMI
        {
            public int Number;
            public long Size;
            public DateTime When;
            public bool Running;
            public double Ratio;
            public TimeSpan Elapsed;
            public string Name;
            public byte[] Data;
            public List<string> Tags;
            public Exception Error;
        }

        private static readonly MISerializer Serializer = new MISerializer();

        private static object RoundTrip(object message)
        {
            var stream = new MemoryStream();
            Serializer.SerializeFrame(message, stream);
            return Serializer.DeserializeFrame(stream);
        }

        [Fact]
        public void ATypedRecordSetReadsBackAsRecordsInColumnOrder()
        {
            var item = new SampleMI
            {
                Number = -7, Size = 1L << 40, When = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc),
                Running = true, Ratio = 0.25, Elapsed = TimeSpan.FromMinutes(3), Name = "näme",
                Data = new byte[] { 1, 2, 3 }, Tags = new List<string> { "a", "b" },
                Error = new InvalidOperationException("outer", new ArgumentException("inner"))
            };
            var sent = MIRecordSetFactory.Create("Samples", new[] { item, new SampleMI() });
            sent.TotalCount = 5;
            var result = new MIResult { Origin = "Test" }.WithRecordSet(sent)
                .WithNestedResult(new MIResult { ContainerPath = "Nested" }.WithErrorMessage("E1: failed"));

            var read = (MIResult)RoundTrip(result);

            var rs = read.RecordSets.Single();
            Assert.False(rs.IsTyped);
            Assert.Equal(("Samples", 5), (rs.Path, rs.TotalCount));
            Assert.Equal(sent.Descriptor.Fields.Select(c => (c.Name, c.DataType)),
                rs.Descriptor.Fields.Select(c => (c.Name, c.DataType)));

            var values = ((MIRecord)rs.Items[0]).Fields;
            var columns = sent.Descriptor.Fields;
            for (int i = 0; i < columns.Count; i++)
            {
                var expected = MIRecordReader.ReadFieldValue(typeof(SampleMI), columns[i], item);
                if (expected is Exception error)
                {
                    var info = (MIErrorInfo)values[i];
                    Assert.Equal(("outer", "InvalidOperationException"), (info.Message, info.TypeName));
                    Assert.Equal("inner", info.InnerErrors.Single().Message);
                }
                else
                {
                    Assert.Equal(expected, values[i]);
                }
            }

            // Null members of the second item stay null; value types keep their defaults.
            var empty = ((MIRecord)rs.Items[1]).Fields;
            Assert.Null(empty[columns.FindIndex(c => c.Name == "Name")]);
            Assert.Equal(0, empty[columns.FindIndex(c => c.Name == "Number")]);

            var nested = read.Results.Single();
            Assert.Equal(("Nested", "E1: failed", (string)null), (nested.ContainerPath, nested.ErrorMessage, nested.Origin));
            Assert.Equal("[Test]\n  Samples: 2 record(s) of 5\n  [] Nested: E1: failed", MIResultReader.ToSummaryString(read));
        }

        [Fact]
        public void QueriesAndStatusMessagesRoundTrip()
        {
            var query = (MIQuery)RoundTrip(new MIQuery("LogCollector", "Warnings") { Fetch = 10, Offset = 20 });
            Assert.Equal(new[] { "LogCollector", "Warnings" }, query.Path.Select(s => s.Name));
            Assert.Equal((10, 20, (string)null), (query.Fetch, query.Offset, query.Filter));
            Assert.Null(((MIQuery)RoundTrip(new MIQuery())).Path);

            var start = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            var status = (MIStatus)RoundTrip(new MIStatus { Flags = MIStatusFlags.Provider, ProcessID = 42, ProgramName = "p", StartTime = start });
            Assert.Equal((MIStatusFlags.Provider, 42, "p", start, (string)null),
                (status.Flags, status.ProcessID, status.ProgramName, status.StartTime, status.ProgramVersion));
        }

        [Fact]
        public void AFrameIsCompleteOnlyWhenAllItsBytesHaveArrived()
        {
            var whole = new MemoryStream();
            Serializer.SerializeFrame(new MIQuery("a"), whole);
            Serializer.SerializeFrame(new MIQuery("b"), whole);
            var bytes = whole.ToArray();
            int first = BitConverter.ToInt32(bytes, 0) + MISerializer.FrameHeaderLength;

            var partial = new MemoryStream();
            foreach (var b in bytes.Take(first - 1))
            {
                Assert.False(Serializer.IsFrameComplete(partial));
                partial.WriteByte(b);
            }
            Assert.False(Serializer.IsFrameComplete(partial));
            Assert.Throws<MIFrameSerializationException>(() => Serializer.DeserializeFrame(partial));

            partial.WriteByte(bytes[first - 1]);
            Assert.True(Serializer.IsFrameComplete(partial));
            Assert.Equal("a", ((MIQuery)Serializer.DeserializeFrame(partial)).Path.Single().Name);
            Assert.Equal(first, partial.Position);
        }

        [Fact]
        public void BadMessagesAndFramesAreRefused()
        {
            // A message the codec does not know leaves the output as it was.
            var output = new MemoryStream();
            output.WriteByte(9);
            Assert.Throws<MIFrameSerializationException>(() => Serializer.SerializeFrame("text", output));
            Assert.Equal(new byte[] { 9 }, output.ToArray());

            // Records that do not fit their descriptor are not written either.
            var column = new MIColumn { Name = "n", DataType = MIDataType.MI_INT32 };
            var rs = new MIRecordSet { Descriptor = new MIRecordDescriptor { Fields = new List<MIColumn> { column, column } } };
            rs.Items = new List<object> { new MIRecord(new List<object> { 1 }) };
            Assert.Throws<MIFrameSerializationException>(() => Serializer.SerializeFrame(new MIResult().WithRecordSet(rs), new MemoryStream()));

            Assert.Throws<MIFrameSerializationException>(() => Serializer.DeserializeFrame(Frame(0x7F)));
            Assert.Throws<MIFrameSerializationException>(() => Serializer.IsFrameComplete(new MemoryStream(new byte[] { 0, 0, 0, 0x80 })));
            // A message that ends before its frame does.
            Assert.Throws<MIFrameSerializationException>(() => Serializer.DeserializeFrame(Frame(2, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0)));
            // A frame that ends inside its message.
            Assert.Throws<MIFrameSerializationException>(() => Serializer.DeserializeFrame(Frame(2, 1)));
        }

        private static MemoryStream Frame(params byte[] payload)
        {
            var stream = new MemoryStream();
            stream.Write(BitConverter.GetBytes(payload.Length), 0, 4);
            stream.Write(payload, 0, payload.Length);
            return stream;
        }
    }
}

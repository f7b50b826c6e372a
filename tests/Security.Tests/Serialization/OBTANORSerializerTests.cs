using System;
using System.Collections.Generic;
using System.IO;

using Serialization.OBTANOR;

using Xunit;

namespace Security.Tests.Serialization
{
    public class OBTANORSerializerTests
    {
        public enum Kind { None, Some }

        public class Item
        {
            public string Name { get; set; }
            public long Size { get; set; }
        }

        public class Envelope
        {
            public string Title { get; set; }
            public int Count { get; set; }
            public DateTime Time { get; set; }
            public byte[] Data { get; set; }
            public Kind Kind { get; set; }
            public List<string> Tags { get; set; }
            public List<Item> Items { get; set; }
            public Item Main { get; set; }
        }

        class TestTypeSet : global::Common.ITypeSet
        {
            public IEnumerable<Type> GetTypes() { yield return typeof(Envelope); yield return typeof(Item); }
        }

        class TestSerializer : S4450SerializerBase
        {
            static readonly SerializationTagMap _map = new SerializationTagMap(new TestTypeSet());
            public override SerializationTagMap Map => _map;
        }

        [Fact]
        public void ObjectsWithScalarsCollectionsAndNestedObjectsRoundTrip()
        {
            var envelope = new Envelope
            {
                Title = "t", Count = -3, Time = new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc), Data = new byte[] { 1, 2 }, Kind = Kind.Some,
                Tags = new List<string> { "a", "b" },
                Items = new List<Item> { new Item { Name = "x", Size = 1L << 40 } },
                Main = new Item { Name = "m" },
            };

            var stream = new MemoryStream();
            new TestSerializer().SerializeToWriter(new BinaryWriter(stream), envelope);
            stream.Position = 0;
            var read = Assert.IsType<Envelope>(new TestSerializer().DeserializeFromReader(new BinaryReader(stream)));

            Assert.Equal(("t", -3, Kind.Some), (read.Title, read.Count, read.Kind));
            Assert.Equal(envelope.Time, read.Time.ToUniversalTime());
            Assert.Equal(new byte[] { 1, 2 }, read.Data);
            Assert.Equal(new[] { "a", "b" }, read.Tags);
            Assert.Equal(1L << 40, read.Items[0].Size);
            Assert.Equal("m", read.Main.Name);
            Assert.Equal(stream.Length, stream.Position);
        }
    }
}

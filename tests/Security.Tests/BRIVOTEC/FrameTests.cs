using System;
using System.IO;
using System.Linq;
using System.Text;

using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Serialization;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Exceptions;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Network.Physical.Serialization;

using Xunit;

namespace Security.Tests.BRIVOTEC
{
    public class FrameTests
    {
        static byte[] Write(params FrameHeader[] frames)
        {
            using (var ms = new MemoryStream())
            {
                foreach (var frame in frames) FrameSerializer.WriteFrame(frame, ms);
                return ms.ToArray();
            }
        }

        [Fact]
        public void FrameWithRelayMessageAndDataReadsBack()
        {
            var sender = NetworkAddressManager.AllocateAddress("S");
            var recipient = NetworkAddressManager.AllocateAddress("R");
            var relay = new RelayMessage { Sender = sender, Recipient = recipient, Type = new MessageType(83), Session = 7, Timestamp = DateTime.UtcNow };
            var data = Encoding.UTF8.GetBytes("hello relay");
            var frame = new FrameHeader { SCN = 3, Flags = FrameFlags.Start | FrameFlags.Data, Data = data, DataLength = data.Length };
            frame.WithControl(relay).WithControl(new AdapterData { AdapterAddress = sender, NetworkName = "S", PhysicalEndpoints = new[] { "127.0.0.1:1" }.ToList() });

            var bytes = Write(frame, new FrameHeader { SCN = 1, RCN = 3, Flags = FrameFlags.Final }.WithControl(new DataAck(512)));

            // An incomplete frame gives null and leaves the position where it was.
            using (var partial = new MemoryStream(bytes, 0, 10))
            {
                Assert.Null(FrameSerializer.ReadFrame(partial));
                Assert.Equal(0, partial.Position);
            }

            using (var ms = new MemoryStream(bytes))
            {
                var first = FrameSerializer.ReadFrame(ms);
                var second = FrameSerializer.ReadFrame(ms);
                Assert.Null(FrameSerializer.ReadFrame(ms));

                Assert.Equal(3, first.SCN);
                Assert.Equal(FrameFlags.Start | FrameFlags.Data, first.Flags);
                Assert.Equal("hello relay", Encoding.UTF8.GetString(first.Data, first.DataOffset, first.DataLength));
                var back = Assert.IsType<RelayMessage>(first.ControlElements[0]);
                Assert.Same(sender, back.Sender);
                Assert.Same(recipient, back.Recipient);
                Assert.Equal(83, back.Type.TypeID);
                Assert.Equal(7, back.Session);
                Assert.Equal(relay.Timestamp, back.Timestamp);
                Assert.True(back.IsRequest);
                var adapter = Assert.IsType<AdapterData>(first.ControlElements[1]);
                Assert.Equal("127.0.0.1:1", adapter.PhysicalEndpoints.Single());

                Assert.Equal(FrameFlags.Final, second.Flags);
                Assert.Equal(512, Assert.IsType<DataAck>(second.ControlElements.Single()).BufferAvailable);
            }
        }

        [Fact]
        public void DamagedFramesAreRefused()
        {
            var bytes = Write(new FrameHeader { SCN = 2 }.WithControl(new DataAck(100)));

            var badmarker = (byte[])bytes.Clone();
            badmarker[0] ^= 0xFF;
            Assert.Throws<ProtocolErrorException>(() => FrameSerializer.ReadFrame(new MemoryStream(badmarker)));

            // The declared body is whole, but its last element is cut short.
            var cut = bytes.Take(bytes.Length - 1).ToArray();
            BitConverter.GetBytes(BitConverter.ToInt32(cut, 4) - 1).CopyTo(cut, 4);
            Assert.Throws<ProtocolErrorException>(() => FrameSerializer.ReadFrame(new MemoryStream(cut)));
        }

        [Fact]
        public void RelayStreamCarriesDataToItsEnd()
        {
            var stream = new RelayStream();
            int notified = 0;
            stream.OnDataAvailable += (s, e) => notified++;
            stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
            Assert.True(stream.CanWrite);
            stream.Flush();
            Assert.False(stream.CanWrite);
            Assert.Throws<InvalidOperationException>(() => stream.Write(new byte[1], 0, 1));

            var buffer = new byte[8];
            Assert.Equal(2, stream.NetworkRead(buffer, 0, 2));
            Assert.False(stream.IsTransmissionCompleted);
            Assert.Equal(1, stream.Read(buffer, 2, 6));
            Assert.Equal(0, stream.Read(buffer, 0, 8));
            Assert.True(stream.IsTransmissionCompleted);
            Assert.Equal(new byte[] { 1, 2, 3 }, buffer.Take(3).ToArray());
            Assert.Equal(2, notified);
        }

        [Fact]
        public void RelayStreamTellsALateListenerOfItsEnd()
        {
            // a connector that found nothing to send listens for more; the end written in
            // between must still reach it, or the peer waits for the body's end for good
            var stream = new RelayStream();
            stream.Write(new byte[] { 1 }, 0, 1);
            stream.NetworkRead(new byte[1], 0, 1);
            int notified = 0;
            stream.OnDataAvailable += (s, e) => notified++;
            Assert.Equal(0, notified);
            stream.Flush();
            Assert.Equal(1, notified);

            var ended = new RelayStream();
            ended.Flush();
            ended.OnDataAvailable += (s, e) => notified++;
            Assert.Equal(2, notified);
        }

        [Fact]
        public void ControlFrameReadsBackAheadOfItsContent()
        {
            var stream = new RelayStream();
            ControlFrameSerializer.Serialize(stream, new ControlResponseHeader { ContentType = "statistics-summary" });
            stream.Write(new byte[] { 42 }, 0, 1);
            stream.Flush();

            var header = Assert.IsType<ControlResponseHeader>(ControlFrameSerializer.Deserialize(stream));
            Assert.Equal("statistics-summary", header.ContentType);
            Assert.Null(header.ErrorMessage);
            Assert.Equal(42, stream.ReadByte());

            var other = new MemoryStream(new byte[] { 1, 0, 1, 0 });
            Assert.Throws<NotSupportedException>(() => ControlFrameSerializer.Deserialize(other));
        }
    }
}

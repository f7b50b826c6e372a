/*
 * Feeds an outgoing message body to a logical channel as data frames, each sized by the receiver's
 * advertised buffer and capped at 4096 bytes. ReadAck refreshes that buffer from acknowledgements.
 * ReadData fills one frame and marks it final once the body has finished sending. A data-available
 * handler can be attached to the body only once.
 */
namespace BRIVOTEC.Network.Sockets
{
    using Abstract;
    using Common.Buffering;
    using Physical;
    using Physical.Elements;
    using Physical.Serialization;
    using System;

    internal class OutgoingLogicalChannel : LogicalChannel
    {
        public IMessageSendContext SendContext { get; private set; }
        public bool IsDataPending => ReadIsDataPending();
        public bool IsDataAvailableHandlerRegistered { get; private set; }

        public OutgoingLogicalChannel(IChannelContext context, ushort scn, ushort rcn, IMessageSendContext sc)
            : base(context, scn, rcn, true)
        {
            SendContext = sc;
            // Uses a 4096-byte window until the first acknowledgement replaces it.
            BufferAvailable = 4096;
        }

        public bool ReadIsDataPending()
        {
            return (0 < SendContext.Message.Body.DataAvailable);
        }
        public void ReadAck(DataAck ack)
        {
            BufferAvailable = ack.BufferAvailable;
        }
        public bool ReadData(FrameHeader frame)
        {
            var result = false;
            var mb = SendContext.Message.Body;
            int lbrc;
            // With 10000 available and 6000 bytes pending, a 4096-byte buffer is filled and the
            // window drops to 5904; a zero window throws whether or not data is pending.
            var pb = Math.Min(BufferAvailable, 4096);
            if(pb == 0)
            {
                throw new Exceptions.BufferUnavailableException("E3969-09: buffer unavailable.");
            }
            if(0 < mb.DataAvailable)
            {
                var lb = BufferPool.Instance.Allocate(pb, "U4045-07");
                lbrc = mb.NetworkRead(lb, 0, lb.Length);
                if(0 < lbrc)
                {
                    frame.Flags |= FrameFlags.Data;
                    frame.BufferToRelease = lb;
                    frame.DataOffset = 0;
                    frame.DataLength = lbrc;
                    frame.Data = lb;
                    BufferAvailable -= lbrc;
                }
            }
            if(mb.IsTransmissionCompleted)
            {
                // The final flag is set when first reached, and again on any later frame that
                // carries data; the method returns true when the frame has any flag set.
                if(!IsFinal || frame.DataLength != 0)
                {
                    frame.Flags |= FrameFlags.Final;
                    IsFinal = true;
                }
            }
            result = ((uint)frame.Flags != 0);
            return result;
        }

        public void RegisterDataAvailableHandler(EventHandler handler)
        {
            // Only the first handler is attached; later calls are ignored even when they pass a
            // different handler.
            if(!IsDataAvailableHandlerRegistered)
            {
                SendContext.Message.Body.OnDataAvailable += handler;
                IsDataAvailableHandlerRegistered = true;
            }
        }
    }
}

/*
 * Addresses the flag bits of a segment's presence bitmap by SegmentCode, using each code's numeric
 * value as the bit index. It is built empty or from stored bytes.
 */
using System.Collections.Generic;

using DORLERIA.Streams.Data;
using DORLERIA.Streams.Segments;


namespace DORLERIA.Streams.Serialization
{
    internal class SegmentBitmap : DORLERIA.Streams.Abstract.FlagsBitmap
    {
        public bool this[SegmentCode index] { get => this.GetBit((int)index); set => this.SetBit((int)index, value); }

        public SegmentBitmap()
        {
        }

        public SegmentBitmap(IEnumerable<byte> list) : base(list)
        {
        }
    }
}

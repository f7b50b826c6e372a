/*
 * Addresses the flag bits of a locator's presence bitmap by ElementCode, using each code's numeric
 * value as the bit index.
 */
using System.Collections.Generic;

using DORLERIA.Streams.Data;


namespace DORLERIA.Streams.Serialization
{
    internal class ElementBitmap : DORLERIA.Streams.Abstract.FlagsBitmap
    {
        public bool this[ElementCode index] { get => this.GetBit((int)index); set => this.SetBit((int)index, value); }

        public ElementBitmap()
        {
        }

        public ElementBitmap(IEnumerable<byte> list) : base(list)
        {
        }
    }
}

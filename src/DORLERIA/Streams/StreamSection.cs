/*
 * Holds an immutable offset/length pair, with Limit as the exclusive end.
 */
namespace DORLERIA.Streams
{
    public class StreamSection
    {
        public long Offset { get; }
        public long Length { get; }
        public long Limit => Offset + Length;

        public StreamSection(long offset, long length)
        {
            Offset = offset;
            Length = length;
        }
        /// <summary>
        /// For example, Offset 0x10 and Length 0x20 print as StreamSection(00010..00030);
        /// subclasses print their own type name.
        /// </summary>
        public override string ToString() => $"{GetType().Name}({Offset:X5}..{Limit:X5})";
    }
}

/*
 * Limits for splitting content: fragments up to 262144 bytes (256 × 1024) and at most 512 segments
 * by default.
 */
namespace DORLERIA.Streams.Data
{
    public class FragmentationParameters
    {
        public FragmentationParameters()
        {
            this.MaximumFragmentLength = 256 * 1024;
            this.MaximumNumberOfSegments = 512;
        }
        public int MaximumFragmentLength;
        public int MaximumNumberOfSegments;
    }
}

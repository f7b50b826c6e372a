/*
 * Base for segments that can open their bytes directly as a stream, either whole or over an offset
 * and length.
 */
using System.IO;

using DORLERIA.Streams.Data;
using DORLERIA.Streams.Segments;


namespace DORLERIA.Streams.Segments
{
    public abstract class DirectStreamSegment : StreamSegment
    {
        public abstract Stream GetStream();

        public abstract Stream GetStream(long offset, long length);
    }
}

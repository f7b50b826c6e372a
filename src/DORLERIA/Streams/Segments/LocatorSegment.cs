/*
 * Presents another locator as one segment whose stream length is copied once at construction; the
 * serializer expands it into that locator's segments.
 */
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Segments;


namespace DORLERIA.Streams.Segments
{
    public class LocatorSegment : StreamSegment
    {
        public IStreamLocator Locator { get; }

        public override long StreamLength { get; }


        public LocatorSegment(IStreamLocator locator)
        {
            this.Locator = locator;
            this.StreamLength = locator.ContentLength;
        }
    }
}

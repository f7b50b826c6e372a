/*
 * Stands for a content whose bytes were copied into an AggregateContainer at TargetOffset, and
 * presents it as static, persistent content. Size, digest and bytes are forwarded to the original
 * content. The locator and the source string are computed lazily, on first use. If the container
 * holds more than one stream at that point, the container is closed, which installs it, and a new
 * locator points into the installed stream at the offset. With a single stream, the original
 * locator is reused instead. Either way, the result must be persistent and carry a content key, or
 * Check throws.
 */
using System;
using System.IO;
using DORLERIA.Content;
using DORLERIA.Interfaces;
using DORLERIA.Streams;
using DORLERIA.Streams.Segments;

namespace DORLERIA.FileSystems.Aggregation
{
    partial class AggregatedStreamContent : IStreamContent, IAggregateStreamContent, IStaticStreamContent
    {
        private readonly Lazy<IStreamLocator> _locator;
        private readonly Lazy<string> _source;

        protected AggregateContainer Container { get; }
        public IDynamicContentSource ContentSource => default;
        public long? FileSize => OriginalContent.FileSize;
        public bool IsAggregated => true;
        public bool IsDynamic => false;
        protected IStreamLocator Locator => _locator.Value;
        public IStreamContent OriginalContent { get; }
        public byte[] OriginalDigest => OriginalContent.OriginalDigest;
        public IStreamLocator OriginalLocator { get; }
        private RepositorySegment OriginalSegment { get; }
        public string Source => _source.Value;
        public object SelectedRepository => default;
        public long TargetOffset { get; }

        public AggregatedStreamContent(AggregateContainer container, IStreamContent content, IStreamLocator locator, RepositorySegment segment, long offset)
        {
            Container = container;
            OriginalLocator = locator;
            OriginalSegment = segment;
            OriginalContent = content;
            TargetOffset = offset;
            _locator = new Lazy<IStreamLocator>(ValidateLocator);
            _source = new Lazy<string>(ValidateSource);
        }
        public override string ToString() => GetType().Name;
        protected static void Check(bool condition, string message = default)
        {
            if (!condition)
            {
                throw new ApplicationException(message ?? $"M4930-07: aggregated stream check.");
            }
        }
        private IStreamLocator ValidateLocator()
        {
            IStreamLocator locator;
            var aggregatedsegment = OriginalSegment;
            RepositorySegment containersegment;
            StreamSegmentMap map;
            byte[] containerKey = default;
            // With only this content in the container, aggregation gains nothing, so the container
            // is left unclosed.
            if (1 < Container.NumberOfStreams)
            {
                // Closing installs the container. After that, StreamContentAggregate.GetCurrent
                // sees IsClosed and starts a new container for later content.
                Container.Close();
                containerKey = Container.StreamKey;
                // Combines the original segment with the installed container key and this
                // content's offset inside the container.
                containersegment = new RepositorySegment(aggregatedsegment, containerKey, TargetOffset);
                map = new StreamSegmentMap();
                // Builds a map with one entry that spans this content's length and refers to the
                // container segment.
                map.Write(0L, aggregatedsegment.ContentLength, 0L, containersegment, 0L);
                locator = new LocatorFactory(default).Create(map, OriginalDigest, FileSize);
            }
            else
            {
                locator = OriginalLocator;
            }
            Check(locator.IsPersistent);
            Check(locator.ContentKey != default);
            return locator;
        }
        private string ValidateSource()
        {
            return LocatorFormatter.ToSourceString(Locator);
        }
        public byte[] CalculateDigest() => OriginalContent.OriginalDigest;
        /// <summary>
        /// The bytes are those of the original content, wherever the aggregate stores them.
        /// </summary>
        public Stream GetContent() => OriginalContent.GetContent();
        /// <summary>
        /// Pin and UnPin report success without keeping any record of requestors.
        /// </summary>
        public bool Pin(object requestor) => true;
        public void SetSelectedRepository(object argument)
        {
        }
        public bool UnPin(object requestor) => true;
    }
}

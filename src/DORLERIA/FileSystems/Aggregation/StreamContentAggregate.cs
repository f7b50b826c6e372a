/*
 * Packs repository-backed stream contents into shared AggregateContainers, kept in the order they
 * were created. AddContent accepts a content only if it isn't aggregated yet and its source
 * locator has exactly one content-format repository segment starting at stream offset 0. It copies
 * those bytes into the current container and returns an AggregatedStreamContent that records where
 * they begin. Any other content is returned unchanged, and so is any content whose copy throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Common;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Segments;

namespace DORLERIA.FileSystems.Aggregation
{
    class StreamContentAggregate : IDisposable
    {
        private readonly List<AggregateContainer> _containerlist;

        public ILocalStreamRepository LSR { get; }
        private AggregateContainer GetCurrent(long bytesrequired)
        {
            var result = _containerlist.LastOrDefault();
            // A new container is started when there is none, when the last one is closed, or when
            // the content doesn't fit. For example, 250000 bytes held plus 20000 required goes
            // past 262144, so a new container is opened. The new container is not checked again,
            // so a content larger than the limit still goes into it.
            if ((result?.IsClosed ?? true) || !result.CanAccomodate(bytesrequired))
            {
                result = new AggregateContainer(LSR);
                _containerlist.Add(result);
            }
            return result;
        }
        /// <summary>
        /// Creates a new <b>StreamContentAggregate</b> object instance.
        /// </summary>
        /// <param name="lsr">The local stream repository used by this instance.</param>
        public StreamContentAggregate(ILocalStreamRepository lsr)
        {
            LSR = lsr ?? throw new ArgumentNullException(nameof(lsr));
            _containerlist = new List<AggregateContainer>();
        }

        private bool Verbose { get => ClassTrace.IsTraceEnabled(GetType()); }
        public override string ToString() => GetType().Name;
        /// <summary>
        /// Calls to both Trace overloads are removed in non-DEBUG builds. This overload also
        /// ignores its arguments.
        /// </summary>
        [Conditional("DEBUG")]
        protected void Trace(bool condition, string message, params object[] data)
        {
        }
        [Conditional("DEBUG")]
        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Log
                    .Create(severity)
                    .WithHeader("[{0,-30}] {1}", this, message )
                    .WithData(data)
                    .Submit();
            }
        }
        protected static void Check(bool condition, string message = default)
        {
            if (!condition)
            {
                throw new ApplicationException(message ?? $"M4928-12: aggregate check error.");
            }
        }

        public void Dispose()
        {
        }
        public IStreamContent AddContent(IStreamContent content)
        {
            if (!content.IsAggregated
                && LocatorFormatter.FromSourceString(content.Source, default) is IStreamLocator rfo
                && rfo.Segments.SegmentCount == 1
                && rfo.Segments.Segments.First() is StreamSegment segment
                && segment.Format == SegmentFormat.Content
                && segment is RepositorySegment rs
                && rs.StreamOffset == 0L)
            {
                Stream inputstream = null;
                AggregateContainer container;
                long offset;
                var required = rs.StreamLength;
                container = GetCurrent(required);
                try
                {
                    inputstream = LSR.ReadFile(rs.StreamKey);
                    // The position before the copy is where this content's bytes begin inside the
                    // container file.
                    offset = container.Stream.Position;
                    container.AddStream(inputstream);
                    return new AggregatedStreamContent(container, content, rfo, rs, offset);
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Only the input stream is disposed here. The container's file stays open for
                    // later additions.
                    inputstream?.Dispose();
                }
            }
            return content;
        }
    }
}

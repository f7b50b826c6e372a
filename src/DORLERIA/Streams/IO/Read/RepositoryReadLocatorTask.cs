/*
 * Reads a range of a segment whose content is a serialized stream locator rather than data.
 * OnStart loads the locator on a worker thread, either from the locator cache for the segment's
 * stream key when the segment is a RepositorySegment, or by deserializing the segment's content.
 * ReadLocatorCompleted then asks the parent reader to read the requested range through the
 * locator's own segment map into the caller's buffer. ReadDataCompleted copies the byte count and
 * completes the task. An error at either stage completes the task with that exception.
 */
using System;
using System.Threading.Tasks;

using DORLERIA.Streams.Abstract;
using DORLERIA.Repositories;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Caching;
using Common;
using DORLERIA.Exceptions;
using DORLERIA.Streams.Segments;
using DORLERIA.Streams.IO.Contexts;
using DORLERIA.Extensions;

namespace DORLERIA.Streams.IO.Read
{
    internal class RepositoryReadLocatorTask : RepositoryReadBufferBaseTask
    {
        public RepositoryReadLocatorTask(RepositoryReader parent, StreamSegment segment, long contentoffset, byte[] buffer, long offset, long count)
            : base(contentoffset, buffer, offset, count)
        {
            Segment = segment;
            Parent = parent;
        }

        protected StreamSegment Segment { get; }

        protected RepositoryReader Parent { get; }

        public override string ToDebugString(int depth = 0)
        {
            return base.ToDebugString(depth)+"["+Segment?.ToString()+","+BufferOffset.ToString()+","+Length.ToString()+"]";
        }

        protected override void OnStart()
        {
            Task.Factory.StartNew(ReadLocatorFromCache).
                ContinueWith(ReadLocatorCompleted);
        }

        private void ReadLocatorCompleted(Task<IStreamLocator> task)
        {
            Exception error = null;

            IoContext ctx = null;
            bool trigger = false;

            try
            {
                if (null == (error = task.Exception))
                {
                    IStreamLocator locator = task.Result;

                    // The range is addressed within the locator's content: the segment's content
                    // offset plus this task's offset, so 100 + 20 reads from content position 120.
                    long offset = Segment.ContentOffset + this.ContentOffset;
                    ctx = new RepositoryReadContext(nameof(this.ReadLocatorCompleted), CIO);
                    Parent.ReadAsync(
                        locator.Segments,
                        offset,
                        Buffer,
                        BufferOffset,
                        Length).ContinueWith(ReadDataCompleted);
                    // Once the inner read has started, ReadDataCompleted owns completion; trigger
                    // keeps this method from completing the task a second time.
                    trigger = true;
                }
            }
            catch (Exception oops)
            {
                error = oops;
            }
            finally
            {
                ctx?.Dispose();
            }

            if (!trigger)
            {
                SetComplete(error);
            }
        }

        private void ReadDataCompleted(Task<RepositoryReadResult> task)
        {
            // On failure the byte count is reported as zero and the exception is passed on.
            Result.Bytes = task.Exception==null ? task.Result.Bytes : 0;
            SetComplete(task.Exception);
        }

        private IStreamLocator ReadLocatorFromCache()
        {
            IStreamLocator locator;

            if (Segment is RepositorySegment rseg)
            {
                var lcache = StreamKeyManager.Attach<LocatorCacheEntry>(
                    rseg.StreamKey,
                    (k) => new LocatorCacheEntry(k));

                // The cache is looked up by the segment's content offset, and the deserializing
                // fallback is passed as a delegate for the cache to call.
                locator = lcache.ReadLocator(rseg.ContentOffset, () => ReadLocatorFromContent(this.Segment));
            }
            else
            {
                locator = ReadLocatorFromContent(this.Segment);
            }

            return locator;
        }

        private IStreamLocator ReadLocatorFromContent(StreamSegment segment)
        {
            StreamSegmentMap map = new StreamSegmentMap();
            // A single map entry covers the whole segment, from content position 0 to
            // ContentLength, reformatted as plain content so the serializer reads the raw locator
            // bytes.
            map.Write(0, segment.ContentLength, 0, new ReformatSegment(segment, SegmentFormat.Content), 0);

            using (var ctx = new RepositoryReadContext("LocatorFromContent", CIO))

            using (DORLERIAStream dorleria = new DORLERIAStream(map, false))
            {

                // The locator is deserialized while the read context is still open.
                return new LocatorSerializer().Deserialize(dorleria);
            }
        }
    }
}

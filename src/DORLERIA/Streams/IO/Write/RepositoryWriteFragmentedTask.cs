/*
 * Writes a large stream in fragments and builds a tree of locator blocks over them. WorkAsync cuts
 * the locator's content into pieces of at most MaximumFragmentLength. Each piece feeds a shared
 * SHA-256 digest of the whole content, is written as a content segment, and its result is pushed
 * onto a stack of levels. FragmentPush collects segments on the top level until it holds
 * MaximumNumberOfSegments, then writes that level as a locator block and adds the block's single
 * segment to the level beneath it. Unwind folds the remaining levels the same way, so the result
 * holds the top segments plus the digest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using DORLERIA.Repositories;
using Security.Streams;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Segments;
using DORLERIA.Streams.IO;
using DORLERIA.Streams.IO.Read;

namespace DORLERIA.Streams.IO.Write
{
    internal class RepositoryWriteFragmentedTask : RepositoryWriteTask
    {
        public RepositoryWriteFragmentedTask(RepositoryWriter parent, IStreamLocator locator)
        {
            Parent = parent;
            Locator = locator;
            Digestor = new SHA256DigestWriteStream();
            FP = parent.FP;
        }

        public long ContentLength => Locator.ContentLength;

        public IStreamLocator Locator { get; }

        protected StreamSegmentMap SourceMap => Locator.Segments;

        protected long MaximumFragmentLength => FP.MaximumFragmentLength;

        protected int MaximumNumberOfSegments => FP.MaximumNumberOfSegments;
     


        protected RepositoryWriter Parent { get; }

        protected SHA256DigestWriteStream Digestor { get; }

        protected FragmentationParameters FP { get; }



        public override void Begin()
        {
            Task.Factory.StartNew(WorkAsync);
        }

        private async void WorkAsync()
        {
            long offset = 0;
            Exception error = null;

            Stack<RepositoryWriteResult> stack = new Stack<RepositoryWriteResult>();
            IRepositoryBindingSource bs = Parent.BindingSource;

            try
            {
                while (offset < ContentLength)
                {
                    // The last fragment takes what is left: with a 10 MB limit and 25 MB of
                    // content, the fragments are 10, 10 and 5 MB.
                    long fragmentlength = Math.Min(MaximumFragmentLength, ContentLength - offset);
                    StreamSection section = new StreamSection(offset, fragmentlength);
                    // The map is the slice of the source map that covers this fragment, so the
                    // fragment stream starts at position 0 within it.
                    StreamSegmentMap map = new StreamSegmentMap(SourceMap, offset, section.Length);

                    RepositoryWriteResult result;
                    using (DORLERIAStream fragment = new DORLERIAStream(map,true, bs))
                    {
                        fragment.Position = 0;
                        // Fragments are digested in order into one digestor, so the digest covers
                        // the whole content as a single sequence.
                        await fragment.CopyToAsync(Digestor); // compute digest

                        // The digest copy left the stream at its end, so it is rewound before the
                        // write.
                        fragment.Position = 0;
                        result = await CreateWriteStreamTask(fragment, section, SegmentFormat.Content).Start();
                    }

                    await FragmentPush(stack, result);
                    offset += section.Length;
                }

                await Unwind(stack);
            }
            catch (Exception oops)
            {
                error = oops;
            }

            SetComplete(error);
        }

        private async Task Unwind(Stack<RepositoryWriteResult> stack)
        {
            var segments = null as IEnumerable<SegmentData>;

           
            while (0 < stack.Count)
            {
                var top = stack.Pop();
                // A level holding several segments is written as one block; that block joins the
                // level beneath, or becomes the result when no level remains.
                if (1 < top.Segments.Count)
                {
                    RepositoryWriteResult block = await BlockWrite(top.Segments);
                    if (0 < stack.Count)
                    {
                        await FragmentPush(stack, block);
                    }
                    else
                    {
                        segments = block.Segments;
                        break;
                    }
                }
                else
                {
                    // A single-segment level needs no block; it joins the level below or is taken
                    // as it is.
                    if (0 < stack.Count)
                    {
                        await FragmentPush(stack, top);
                    }
                    else
                    {
                        segments = top.Segments;
                    }
                }
            }
            // The digest is read only after every fragment has passed through the digestor.
            Result.Digest = this.Digestor.GetDigest();
            if (segments != null)
            {
                Result.Segments.AddRange(segments);
            }
        }

        private async Task FragmentPush(Stack<RepositoryWriteResult> stack, RepositoryWriteResult argument)
        {
            if (stack.Count == 0)
            {
                stack.Push(argument);
            }
            else
            {
                var top = stack.Peek();
                // With MaximumNumberOfSegments at 3, three single-segment pushes fill the top
                // level; the fourth push writes those three as a block and starts a new top level
                // with the fourth.
                if (top.Segments.Count < MaximumNumberOfSegments)
                {
                    top.Segments.AddRange(argument.Segments);
                }
                else
                {
                    stack.Pop();
                    RepositoryWriteResult block = await BlockWrite(top.Segments);
                    await FragmentPush(stack, block);
                    // The incoming result starts a fresh top level once the full level has been
                    // replaced by its block.
                    stack.Push(argument);
                }
            }
        }

        private async Task<RepositoryWriteResult> BlockWrite(List<SegmentData> segments)
        {
            LocatorData ldata = new LocatorData();
            ldata.Segments = segments.ToArray();

            // The block's file range is taken from the first and last segments, which assumes the
            // list is in file order.
            SegmentData first = ldata.Segments.First();
            SegmentData last = ldata.Segments.Last();

            long start = first.FileOffset;
            long limit = last.FileOffset + last.FileLength;

            foreach (SegmentData segment in ldata.Segments)
            {
                // Offsets become relative to the block start, so segments at 4096 and 8192 become
                // 0 and 4096; this changes the SegmentData objects in place.
                segment.FileOffset -= start;
            }

            RepositoryWriteResult writeresult;
            using (CacheStream s = new CacheStream())
            {
                new LocatorSerializer().Serialize(ldata, s);
                s.Position = 0;

                // The block's section runs from the first segment's offset to the end of the last,
                // so 4096 to 12288 gives a length of 8192.
                StreamSection section = new StreamSection(start, limit - start);
                writeresult = await CreateWriteStreamTask(s, section, SegmentFormat.LocatorData).Start();

                // A block write must yield exactly one segment, because the caller pushes it as a
                // single entry into the next level.
                Check(1 == writeresult.Segments.Count, "E4308-07: expected one segment.");
            }
            return writeresult;
        }

        private RepositoryWriteTask CreateWriteStreamTask(Stream source, StreamSection section, SegmentFormat format)
        {
            // Every write, whether content or block, uses the parent's protection and compression
            // settings.
            return new RepositoryWriteStreamTask(Parent, source, section, format, Parent.Protection, Parent.Compression);            
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO.Contexts;
using DORLERIA.Streams.IO;
using DORLERIA.Streams.IO.Write;
using DORLERIA.Streams.Segments;

using Common;
using Common.Segmentation;

namespace DORLERIA.Repositories
{
	/// <summary>
	/// Writes stream locators to repositories.
	/// </summary>
	public class RepositoryWriter : RepositoryIoBase, IRepositoryWriter
	{
		/// <summary>
		/// A source for IRepositoryBinding objects to improve network persistence.
		/// </summary>
		public IRepositoryBindingSource BindingSource { get; private set; }

		/// <summary>
		/// The protection to be applied to this write operation.
		/// </summary>
		public ProtectionParameters Protection { get; private set; }

		/// <summary>
		/// The compression to be applied to this write operation.
		/// </summary>
		public CompressionMethod Compression { get; private set; }

		/// <summary>
		/// The maximum fragment size for this write context.
		/// </summary>
		public Int64 MaximumFragmentLength => this.FP.MaximumFragmentLength;

		/// <summary>
		/// Gets the fragmentation parameters for the current write operation.
		/// </summary>
		internal FragmentationParameters FP => IoContext.GetFragmentationParameters();

		/// <summary>
		/// Segment-map writing is on when any enclosing write context asks for it.
		/// </summary>
		protected Boolean UseSegmentMap => IoContext.GetAncestors<RepositoryWriteContext>().Any( e => e.UseSegmentMap );

		/// <summary>
		/// Constructs writer helper.
		/// </summary>
		public RepositoryWriter()
		{
		}

		/// <summary>
		/// Debugging flag for write operations.
		/// </summary>
		protected override Boolean Verbose => base.Verbose || ClassTrace.IsTraceEnabled(typeof(DORLERIARepositoryWriterTraceFlag));

		/// <summary>
		/// Debugging flag for plan creation.
		/// </summary>
		protected Boolean ShowPlan => ClassTrace.IsTraceEnabled(typeof(DORLERIARepositoryWriterDataTraceFlag));

		protected Boolean ShowDeferring => this.ShowIO;

		/// <summary>
		/// Assigns the protection to use on the target locator.
		/// </summary>
		/// <param name="argument">The protection parameters to set.</param>
		public RepositoryWriter WithProtection(ProtectionParameters argument)
		{
			this.Protection = argument;
			return this;
		}

		/// <summary>
		/// Assigns the compression to use on the target locator.
		/// </summary>
		/// <param name="argument">The compression method to set.</param>
		public RepositoryWriter WithCompression(CompressionMethod argument)
		{
			this.Compression = argument;
			return this;
		}

		public RepositoryWriter WithBindingSource(IRepositoryBindingSource rbs)
		{
			BindingSource = rbs;
			return this;
		}

		public IStreamLocator Write(IStreamLocator locator)
		{
			// Blocks the caller on the async write; any failure surfaces as an AggregateException.
			return WriteAsync(locator).Result;
		}

		public async Task<IStreamLocator> WriteAsync(IStreamLocator locator)
		{
			RepositoryWriteTask   plan;

			// The context only wraps plan construction; the plan runs after it is disposed.
			using (new RepositoryWriteContext("WriteAsync"))
				plan = this.BuildPlan(locator);

			RepositoryWriteResult writeresult = await plan.Start();
			LocatorData           locdata     = new LocatorData
												{
													Segments      = writeresult.Segments.ToArray(),
													ContentLength = locator.ContentLength,
													ContentKey    = locator.ContentKey ?? DeriveContentKey(writeresult)
												};
			IStreamLocator result = new LocatorFactory().Load(locdata);
			
			// Locator data that is too long, or split into more than one segment, is itself
			// written again as content and replaced by a deferred locator.
			if (ShouldDeferLocator(result))
			{
				result = new LocatorFactory().CreateDeferred(result);
				
				// The recursive write runs inside a deferred-data context; its result goes through
				// ShouldDeferLocator again.
				using (new RepositoryWriteContext("RepositoryWriter.WriteDeferred", deferlocatordata: true))
					result = await this.WriteAsync(result);
			}

			Check(result.IsPersistent);

			return result;
		}
	
		/// <summary>
		/// Gets the fragmentation parameters in use for writing.
		/// </summary>
		/// <returns>A structure detailing the current fragmentation parameters.</returns>
		internal FragmentationParameters GetFragmentationParameters()
		{
			return IoContext.GetFragmentationParameters();
		}

		/* - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -*\
			Plan Creation
		\* - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - */

		/// <summary>
		/// Builds a write plan for the given locator.
		/// </summary>
		/// <param name="locator">The locator to write.</param>
		/// <remarks>
		/// This operation constructs a write plan for the given locator.  If the locator's underlying storage provider
		/// does not support <see cref="IStreamLocator.SegmentMap"/> then the <paramref name="locator"/> will instead
		/// be pushed to this writer's repository as a sequential write operation.
		/// </remarks>
		/// <returns></returns>
		private RepositoryWriteTask BuildPlan(IStreamLocator locator)
		{
			RepositoryWriteTask result;

			if (!this.UseSegmentMap)
			{
				result = BuildFragmentationPlan(locator);
			}
			else
			{
				result = this.BuildSegmentPlan(locator.Read(0L, locator.ContentLength));

				if (locator.ContentKey == null)
				{
					// With no content key, a digest pass over the whole stream runs first in the
					// plan, so the key can be derived afterwards.
					result = Combine(new RepositoryDigestTask(new DORLERIAStream(locator, true, (IRepositoryBindingSource)null)), result);
				}

				if (result == null)
					result = BuildFragmentationPlan(locator);
			}
			
			return result;
		}

		private RepositoryWriteTask BuildFragmentationPlan(IStreamLocator locator)
		{
			return new RepositoryWriteFragmentedTask(this, locator);
		}

		private RepositoryWriteTask BuildSegmentPlan(IEnumerable<ReadInstruction<StreamSegment>> list)
		{
			StreamSection       section;
			RepositoryWriteTask task;
			RepositoryWriteTask result = null;

			foreach(var instruction in list)
			{
				StreamSegment segment = instruction.Content;

				// Null segments are skipped; every segment task keeps its own file offset, so gaps
				// need no write.
				if (segment != null)
				{
					section  = new StreamSection(instruction.FileOffset, instruction.Length);
					task     = BuildSegmentPlan(section, instruction.ContentOffset, instruction.Content);
					result   = Combine(result, task);
				}
				else
				{
					//Gap handling is implicit to segmented writing as it preserves global offsets for each segment.
					//Thus, we have no need to look for, or process instructions with a null segment.
				}
			}

			return result;
		}
	
		/// <summary>
		/// Builds a plan as a segmented write.
		/// </summary>
		/// <param name="section">The section controlling the file offset and length of the segment.</param>
		/// <param name="contentoffset">The offset into the <paramref name="content"/> of the content to read.</param>
		/// <param name="content">The segment to get the content from.</param>
		/// <returns></returns>
		private RepositoryWriteTask BuildSegmentPlan(StreamSection section, Int64 contentoffset, StreamSegment content)
		{
			RepositoryWriteTask result = null;

			if (content is LocatorSegment lseg)
			{
				result  = CreateLocatorCopyTask(section, contentoffset, lseg);
			}
			else if (content is RepositorySegment rseg)
			{
				result = new RepositoryCloneTask(section, contentoffset, rseg);
			}
			else if (content is DirectStreamSegment dseg)
			{
				result = CreateSegmentWriteTask(section, contentoffset, dseg);
			}
			else if (content is BufferSegment bseg)
			{
				// Buffer segments are never fragmented, so they must stay under the maximum
				// fragment length.
				Check(bseg.StreamLength < this.MaximumFragmentLength, "R4259-29: TODO: buffersegment fragmentation.");
				CacheStream s;
				
				// LocatorData segments are written whole from their own content range, ignoring
				// the requested section offset.
				if(bseg.Format == SegmentFormat.LocatorData)
				{
					s = CacheStreamManager.Instance.Allocate(bseg.Buffer, bseg.ContentOffset, bseg.ContentLength);
				}
				else
				{
					Check(section.Length == bseg.ContentLength);
					s = CacheStreamManager.Instance.Allocate(bseg.Buffer, contentoffset, section.Length);
				}

				result = CreateStreamWriteTask(section, s, bseg);
			}
			else if (content != null && !(content is NullSegment))
			{
				throw new NotSupportedException($"E4258-10: segment [{content}] was not supported.");
			}

			return result;
		}

		/// <summary>
		/// Creates a task to write the given section and stream using either a single stream write or a series of fragments.
		/// </summary>
		/// <param name="section">The full section to write.</param>
		/// <param name="segmentoffset">The starting position in the <paramref name="segment"/>.</param>
		/// <param name="segment">The segment to write.</param>
		/// <returns></returns>
		private RepositoryWriteTask CreateSegmentWriteTask(StreamSection section, Int64 segmentoffset, DirectStreamSegment segment)
		{
			RepositoryWriteTask result;

			// Strictly below the limit gives a single write; a segment exactly at the limit goes
			// down the fragmentation path.
			if (segment.StreamLength < MaximumFragmentLength)
			{
				Stream stream;

				if(segment.Format == SegmentFormat.LocatorData)
				{
					stream = segment.GetStream(segment.ContentOffset, segment.ContentLength);
				}
				else
				{
					stream = segment.GetStream(segmentoffset, section.Length);
				}

				result = CreateStreamWriteTask(section, stream, segment);
			}
			else
			{
				result = CreateFragmentationTask(section, segmentoffset, segment);
			}

			return result;
		}

		/// <summary>
		/// Creates a task to write the given file section and section stream using the active packaging and repository.
		/// </summary>
		/// <param name="section">The section to write.</param>
		/// <param name="sectionstream">The file stream to write.</param>
		/// <param name="segment">The segment being written.</param>
		/// <returns></returns>
		private RepositoryWriteTask CreateStreamWriteTask(StreamSection section, Stream sectionstream, StreamSegment segment)
		{
			RepositoryWriteTask result = new RepositoryWriteStreamTask(this, sectionstream, section, segment.Format, this.Protection, this.Compression);
			return result;
		}

		/// <summary>
		/// Creates the write task for fragmentation.
		/// </summary>
		/// <param name="section">The section to write.</param>
		/// <param name="segmentoffset">The starting position in the <paramref name="segment"/>.</param>
		/// <param name="segment">The segment to write.</param>
		/// <returns>A task group for performing the fragmentation.</returns>
		private RepositoryWriteTask CreateFragmentationTask(StreamSection section, Int64 segmentoffset, DirectStreamSegment segment)
		{
			Stream               sectionstream;
			Int64                curpos;
			Int64                fraglength;
			Int64                secEnd;
			Int64                segpos;
			RepositoryWriteTask           result = null;

			if(segment.Format == SegmentFormat.LocatorData)
			{
				section = new StreamSection(segment.ContentOffset, segment.ContentLength);
				segmentoffset = segment.ContentOffset;
			}
			
			curpos  = section.Offset;
			secEnd  = section.Limit;
			segpos  = segmentoffset;

			// Fragmentation requires the segment to match the section exactly.
			Check(segment.StreamLength == secEnd - curpos);

			while (curpos < secEnd)
			{
				// Example: with 10 MB to write and a 4 MB limit, fragments are 4, 4 and 2 MB at
				// offsets 0, 4 and 8 MB.
				fraglength    = System.Math.Min(this.MaximumFragmentLength, secEnd - curpos);
				sectionstream = segment.GetStream(segpos, fraglength);
				StreamSection fragsection = new StreamSection(curpos, fraglength);
				result        = Combine(result, 
					                    new RepositoryWriteStreamTask(this, sectionstream, fragsection, 
						                                                segment.Format, this.Protection, this.Compression));

				curpos += fraglength;
				segpos += fraglength;
			}

			//Creating a digest task during the fragmentation process will cause the 
			//digest task to occur after this segment finishes - each fragmentation segment precedes the digest calculation.
			result = Combine(result, new RepositoryDigestTask(segment.GetStream(segmentoffset, section.Length)));

			return result;
		}

		/// <summary>
		/// Create a task to copy a locator segment over.
		/// </summary>
		/// <param name="section">The file section to write representing the output ofsets and lengths.</param>
		/// <param name="segofs">The offset into the segment under which to begin copying.</param>
		/// <param name="lseg"></param>
		/// <returns></returns>
		private RepositoryWriteTask CreateLocatorCopyTask(StreamSection section, Int64 segofs, LocatorSegment lseg)
		{
			// Section offsets are translated into the inner locator's coordinates before it is
			// read, then planned recursively.
			Int64                between = lseg.StreamOffset + segofs;
			Int64                limit   = section.Length;
			RepositoryWriteTask locatorReadTask   = BuildSegmentPlan(lseg.Locator.Read(between, limit));

			return locatorReadTask;
		}
	
		private RepositoryWriteTask Combine(RepositoryWriteTask a, RepositoryWriteTask b)
		{
			RepositoryWriteTask result;

			if (a == null && b == null)
				result = null;
			else if (a == null)
				result = b;
			else if (b == null)
				result = a;
			else if (a is RepositoryWriteCompositeTask g)
				result = g.WithTask(b);
			else
				result = new RepositoryWriteCompositeTask().WithTask(a).WithTask(b);

			return result;
		}
	
		/// <summary>
		/// Determines if the locator is eligible for deferral according to the repository's settings.
		/// </summary>
		/// <param name="locator">The locator to consider for deferral.</param>
		/// <returns>Returens true if the locator should be deferred.</returns>
		private Boolean ShouldDeferLocator(IStreamLocator locator)
		{
			Boolean result = false;

			// A locator with no repository is checked against the limits of the repository named
			// ".".
			IRepositoryLocator repository = locator.Repository ?? Manager.GetRepositoryLocator(".");
			//This is not removing the segmentation and cache overhead on the Locator data.
			//This is merely performing the check against the max str length.
			Int64 ldataLen = locator.EncodedData.Length;

			if (repository.MaximumInlineContentLength < ldataLen)
			{
				result = true;
			}
			else if (1 < locator.Segments.SegmentCount)
			{
				result = true;
			}

			return result;
		}
	
		private Byte[] DeriveContentKey(RepositoryWriteResult writeresult)
		{
			// A digest computed during the write takes precedence over any segment key.
			if (writeresult.Digest != null)
				return writeresult.Digest;

			if (1 == writeresult.Segments.Count && writeresult.Segments[0] is SegmentData data && data.Format == SegmentFormat.Content)
				return data.ContentKey;

			Warning(true, "W4258-21: unable to derive content-key from write-result:", ObjectDebugFormatter.ToDebugString(writeresult) );
			
			// The locator then has no content key; the caller gets null rather than an exception.
			return null;
		}
	}
}

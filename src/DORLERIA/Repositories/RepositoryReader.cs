/*
 * Turns a read of a stream's byte range into one task that fills a caller's buffer. The segment
 * map splits the range into read instructions, each becomes a task chosen by its segment's format
 * and type, and the tasks are merged into one composite task. Locator segments recurse into their
 * own segment map, so nested streams are read through the same path. Task creation runs inside an
 * IO context, made here only when none is current.
 */
using System;
using System.Threading.Tasks;

using Common;

using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Segments;
using DORLERIA.Streams.Data;

using DORLERIA.Streams.IO;
using DORLERIA.Streams.IO.Read;

using DORLERIA.Streams.IO.Contexts;
using Common.Segmentation;

namespace DORLERIA.Repositories
{
	public class RepositoryReader : DORLERIA.Streams.Abstract.RepositoryIoBase, IRepositoryReader
	{
		#region S U B C T O R S

		#endregion

		#region P R O P E R T I E S

		protected bool ShowCalls
		{
			get { return ClassTrace.IsTraceEnabled(typeof(RepositoryReader)); }
		}

		/// <summary>
		/// Verbose is always on for this class, unlike ShowCalls, which follows the class trace
		/// setting.
		/// </summary>
		protected override bool Verbose { get { return true; } }

		#endregion

		#region U T I L I T Y

			#region TraceCall

			/// <summary>
			/// Calls to this method are removed by the compiler unless DEBUG is defined.
			/// </summary>
			[System.Diagnostics.Conditional("DEBUG")]
			private void TraceCall(StreamSegmentMap map, DORLERIA.Streams.Abstract.RepositoryReadTask result, byte[] buffer, long position, long count)
			{
				if(this.ShowCalls)
				{
				}
			}

			#endregion

		#endregion

		#region M E T H O D S

		public int Read(StreamSegmentMap map, long position, byte[] buffer, int offset, int count)
		{
			// Blocks the caller until the asynchronous read completes and returns only its byte
			// count.
			return ReadAsync(map, position, buffer, offset, count).Result.Bytes;
		}

		public Task<RepositoryReadResult> ReadAsync(StreamSegmentMap map, long position, byte[] buffer, int offset, int count)
		{
			DORLERIA.Streams.Abstract.RepositoryReadTask task;
			DORLERIA.Streams.IO.Contexts.RepositoryReadContext context = null;

			try
			{
				// A temporary context is made only when no IO context is current and is disposed
				// once the tasks exist, so an outer caller's context is left in place.
				context = IoContext.Current == null ? new DORLERIA.Streams.IO.Contexts.RepositoryReadContext($@"RepositoryReader", null) : null;

				task = CreateReadTask(map, position, buffer, offset, count);
			}
			finally
			{
				context?.Dispose();
			}

			Check(task != null);

			// The task is started only after the context is disposed, so building and running are
			// separate steps.
			return task.Start();
		}

		#endregion

		#region IoTask factories

		private DORLERIA.Streams.Abstract.RepositoryReadTask CreateReadTask(StreamSegmentMap map, long position, byte[] buffer, long offset, long count)
		{
			DORLERIA.Streams.Abstract.RepositoryReadTask task, result = null;

			// Each instruction covers the next piece of the range; e.g. lengths 100 and 50 from
			// offset 0 give tasks writing at buffer offsets 0 and 100.
			var instructions = map.Read(position, count);

			foreach(var ri in instructions)
			{
				task = CreateReadTask(ri, buffer, offset);

				result = Combine(result, task);

				offset += ri.Length;
			}

			// An empty range still yields an empty composite task, so callers never get null.
			if(result == null)
			{
				result = Combine(null, null);
			}

			Check(result != null);

			if(this.ShowIO)
			{
			}

			return result;
		}

		private DORLERIA.Streams.Abstract.RepositoryReadTask CreateReadTask(ReadInstruction<StreamSegment> ri, byte[] buffer, long offset)
		{
			SegmentFormat format;
			DORLERIA.Streams.Abstract.RepositoryReadTask outer;

			var segment = ri.Content;

			if (segment != null)
			{
				format = segment.Format;

				/// might be a reformat segment wraaping a base segment...
				if(segment is DORLERIA.Streams.Segments.ReformatSegment rf)
				{
					segment = rf.BaseSegment;
				}

				switch(format)
				{
					case SegmentFormat.Content:
					{
						outer = CreateContentReadTask(ri, segment, buffer, offset);

						break;
					}

					case SegmentFormat.LocatorData:
					{
						outer = new RepositoryReadLocatorTask(this, segment, ri.ContentOffset, buffer, offset, ri.Length);
						break;
					}

					default: throw new NotSupportedException($@"E4291-25: segment format {format} was not supported.");
				}
			}
			else
			{
				// An instruction without a segment gets a zero task covering its length in the
				// buffer.
				outer = new RepositoryReadZeroTask(buffer, offset, ri.Length);
			}

			return outer;
		}


		private DORLERIA.Streams.Abstract.RepositoryReadTask CreateContentReadTask(ReadInstruction<StreamSegment> ri, DORLERIA.Streams.StreamSegment segment, byte[] buffer, long offset)
		{
			DORLERIA.Streams.Abstract.RepositoryReadTask result;

			switch (segment)
			{
				case RepositorySegment rs:
				{
					// The stream task takes int offset and length, so each instruction here must
					// fit in an int.
					result = new RepositoryReadStreamTask(rs, ri.ContentOffset, buffer, (int)offset, (int)ri.Length);
					break;
				}

				case LocatorSegment ls:
				{
					Check(ls.Format == SegmentFormat.Content);

					// The locator's own segments are read from the locator segment's content
					// offset plus the instruction's offset, reusing the map path recursively.
					result = CreateReadTask(ls.Locator.Segments, segment.ContentOffset + ri.ContentOffset, buffer, offset, ri.Length);
					break;
				}

				case StaticSegment ss:
				{
					result = new RepositoryReadStaticTask(ss, ri.ContentOffset, buffer, offset, ri.Length);
					break;
				}

				case BufferSegment bs:
				{
					result = new RepositoryReadBufferTask(bs, ri.ContentOffset, buffer, offset, ri.Length);
					break;
				}

				default:
					throw new NotSupportedException($@"E4291-23: segment [{ri.Content}] was not supported.");
			}

			/// indicated when the read task is complete.
			if (result.CIO == null)
			{
				IoContext.AddTask(result);
			}

			return result;
		}

		/// <summary>
		/// A single task is returned as is; a composite on the left is extended, and otherwise a
		/// new composite holds both tasks in order.
		/// </summary>
		private static DORLERIA.Streams.Abstract.RepositoryReadTask Combine(DORLERIA.Streams.Abstract.RepositoryReadTask a, DORLERIA.Streams.Abstract.RepositoryReadTask b)
		{
			DORLERIA.Streams.Abstract.RepositoryReadTask result;

			if (a == null && b == null)
			{
				result = new RepositoryReadCompositeTask();
			}
			else if (a == null)
			{
				result = b;
			}
			else if (b == null)
			{
				result = a;
			}
			else if (a is RepositoryReadCompositeTask cs)
			{
				result = cs.WithTask(b);
			}
			else
			{
				result = new RepositoryReadCompositeTask().WithTask(a).WithTask(b);
			}

			return result;
		}



		#endregion
	}
}

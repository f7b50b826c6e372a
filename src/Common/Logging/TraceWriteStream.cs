/*
 * Write-only TraceStream that records every byte written through it.
 */
using System;
using System.IO;

namespace Common.Logging
{
	public class TraceWriteStream : TraceStream
	{
		public TraceWriteStream(Stream s)
			: base(s)
		{
		}

		protected override Boolean IsWriting => true;
	}
}

/*
 * Read-only TraceStream that records every byte read through it.
 */
using System;
using System.IO;

namespace Common.Logging
{
	public class TraceReadStream : TraceStream
	{
		public TraceReadStream(Stream s)
			: base(s)
		{
		}

		protected override Boolean IsWriting => false;
	}
}

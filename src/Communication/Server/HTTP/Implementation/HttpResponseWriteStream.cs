/*
 * Adapts an HTTP response into a write-only Stream. Each Write forwards its byte range to the
 * response's WriteContent. Reads, seeks, length and position are refused with exceptions. A write
 * failure is logged as a warning and not rethrown, so a caller writing through this stream never
 * sees it.
 */
using System;
using System.IO;
using Common;
using Communication.Server.HTTP.Abstract;
namespace Communication.Server.HTTP.Implementation
{
	internal class HttpResponseWriteStream : Stream
	{
		private IHttpResponseToWriteStream Response { get; }
		public override Boolean CanRead => false;
		public override Boolean CanSeek => false;
		public override Boolean CanWrite => true;
		public override Int64 Length => throw new NotSupportedException ();
		public override Int64 Position
		{
			get => throw new NotSupportedException ();
			set => throw new NotSupportedException ();
		}
		public HttpResponseWriteStream (IHttpResponseToWriteStream response)
		{
			// The response is required, so a null argument fails at construction rather than on
			// the first Write.
			Response = response ?? throw new ArgumentNullException ();
		}
		/// <summary>
		/// Flush is empty because the stream keeps no buffer of its own: Write passes bytes
		/// straight to the response.
		/// </summary>
		public override void Flush()
		{
		}
		public override Int32 Read (Byte[] buffer, Int32 offset, Int32 count) => throw new InvalidOperationException ("E3153-11: cannot read a [HttpResponse] stream.");
		public override Int64 Seek (Int64 offset, SeekOrigin origin) => throw new InvalidOperationException ("E3153-11: cannot seek a [HttpResponse] stream.");
		public override void SetLength (Int64 value) => throw new InvalidOperationException ("E3153-11: cannot set length of a [HttpResponse] stream.");
		public override void Write (Byte[] buffer, Int32 offset, Int32 count)
		{
			try
			{
				Response.WriteContent (buffer, offset, count);
			}
			catch (Exception ex)
			{
				Log.CreateWarning ().WithHeader ("W4507-11: HTTP response WRITE error: " + ex.PruneToSignificant ().Message).WithExceptionData (ex).Submit ();
			}
		}
	}
}

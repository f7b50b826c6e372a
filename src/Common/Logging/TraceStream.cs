/*
 * Passes reads or writes, in the one direction IsWriting selects, to an inner stream and buffers a
 * copy of the bytes moved. Flush, Close and Dispose commit that buffer as one capture, append it
 * to Captures and raise OnCaptureAdded, so each capture holds the traffic since the last commit.
 * Seeking, Length and Position throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Common.Logging
{
	public class TraceStreamEventArgs : EventArgs
	{
		public Byte[] Capture
		{
			get;
			private set;
		}

		public TraceStreamEventArgs(Byte[] capture)
		{
			this.Capture = capture;
		}
	}

	public abstract class TraceStream : Stream
	{
		private MemoryStream _capture = null;
		private List<Byte[]> _capturelist = new List<Byte[]>();
		private readonly Stream _s;

		public IEnumerable<Byte[]> Captures => this._capturelist;

		protected Stream S => this._s;

		protected abstract Boolean IsWriting
		{
			get;
		}

		public event TraceStreamEventHandler OnCaptureAdded;

		protected TraceStream(Stream s)
		{
			this._s = s;
		}

		public override Boolean CanRead => !this.IsWriting;

		public override Boolean CanWrite => this.IsWriting;

		public override Boolean CanSeek => false;

		public override void Flush()
		{
			this.Commit();
			this.S.Flush();
		}

		public override Int64 Length
		{
			get
			{
				throw new InvalidOperationException();
			}
		}

		public override Int64 Position
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
		{
			if (!this.IsWriting)
			{
				var result = this.S.Read(buffer, offset, count);
				// Only the bytes actually read are copied; a zero-byte read at end of stream still
				// opens a buffer, which commits as an empty capture.
				this.Capture(buffer, offset, result);
				return result;
			}
			throw new InvalidOperationException();
		}

		public override Int64 Seek(Int64 offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(Int64 value)
		{
			throw new NotSupportedException();
		}

		public override void Write(Byte[] buffer, Int32 offset, Int32 count)
		{
			if (this.IsWriting)
			{
				this.S.Write(buffer, offset, count);
				this.Capture(buffer, offset, count);
			}
			else
			{
				throw new InvalidOperationException();
			}
		}

		public override void Close()
		{
			this.Commit();
			base.Close();
		}

		protected override void Dispose(Boolean disposing)
		{
			// Stream.Close calls Dispose, so commit runs twice and the second call finds nothing
			// pending; the inner stream is not closed.
			this.Commit();
			base.Dispose(disposing);
		}

		private void Capture(Byte[] buffer, Int32 offset, Int32 count)
		{
			if (this._capture == null)
			{
				this._capture = new MemoryStream();
			}
			this._capture.Write(buffer, offset, count);
		}

		private void Commit()
		{
			if (this._capture != null)
			{
				var args = new TraceStreamEventArgs(this._capture.ToArray());
				// Clearing before the event makes traffic from a handler start a fresh capture.
				this._capture = null;
				this._capturelist.Add(args.Capture);
				if (this.OnCaptureAdded != null)
				{
					this.OnCaptureAdded(this, args);
				}
			}
		}
	}
}

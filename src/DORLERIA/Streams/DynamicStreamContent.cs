using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Common;
using Common.Stateful;

namespace DORLERIA.Streams
{
	/// <summary>
	/// Content whose stream is opened on demand by the subclass (<see cref="AcquireStream"/>) and
	/// closed again (<see cref="CloseStream"/>) when no counted reader and, where
	/// <see cref="KeepWhenPinned"/>, no pin holds it any more. Every <see cref="GetContent"/> is a
	/// <see cref="MultiplexReadStream"/> over that one stream. Size and digest arrive as events.
	/// </summary>
	public abstract class DynamicStreamContent : StatefulObject, IDynamicStreamContent, IMultiplexStreamSource
	{
		private readonly object _sync = new object();
		private readonly HashSet<object> _pins = new HashSet<object>();
		private readonly HashSet<MultiplexReadStream> _readers = new HashSet<MultiplexReadStream>();
		private long? _filesize;
		private byte[] _digest;

		protected DynamicStreamContent()
		{
			ID = ObjectNumberFactory.GetNextID();
			AddHandler<SetFileSizeEvent>(e => _filesize = e.FileSize);
			AddHandler<DigestCompletedEvent>(SetDigest);
		}

		public int ID { get; }

		#region Subclass contract
		/// <summary>Opens (or returns the open) seekable stream of the content.</summary>
		protected abstract Stream AcquireStream();
		/// <summary>Closes the stream opened by <see cref="AcquireStream"/>.</summary>
		protected abstract void CloseStream();
		/// <summary>When true, a pinned content keeps its stream open after the last reader.</summary>
		protected virtual bool KeepWhenPinned => true;
		/// <summary>Readers that keep the stream open; uncounted readers rely on the pins.</summary>
		protected virtual bool ShouldCountReader(MultiplexReadStream reader) => !(KeepWhenPinned && _pins.Count > 0);
		protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(DynamicStreamContent));

		protected virtual void SetDigest(DigestCompletedEvent e)
		{
			_digest = e.Digest;
		}
		#endregion

		#region Events
		protected class SetFileSizeEvent : EventBase
		{
			public SetFileSizeEvent(long filesize) { FileSize = filesize; }
			public long FileSize { get; }
		}

		protected class DigestCompletedEvent : EventBase
		{
			public DigestCompletedEvent(byte[] digest) { Digest = digest; }
			public byte[] Digest { get; }
		}
		#endregion

		#region IStreamContent
		public long? FileSize
		{
			get
			{
				if (!_filesize.HasValue)
				{
					lock (_sync)
					{
						var length = AcquireStream().Length;
						CloseIfUnused();
						QueueEvent(new SetFileSizeEvent(length));
					}
				}
				return _filesize;
			}
		}

		public virtual byte[] OriginalDigest => _digest ?? CalculateDigest();
		public virtual string Source => ToString();
		public bool IsAggregated => false;
		public bool IsDynamic => true;
		public object SelectedRepository { get; private set; }

		public byte[] CalculateDigest()
		{
			if (_digest == null)
			{
				byte[] digest;
				using (var s = GetContent())
				using (var sha = SHA256.Create())
				{
					digest = sha.ComputeHash(s);
				}
				Trace(Verbose, "digest calculated", digest.ToHex());
				QueueEvent(new DigestCompletedEvent(digest));
			}
			return _digest;
		}

		public Stream GetContent() => new MultiplexReadStream(this);

		public bool Pin(object requestor)
		{
			lock (_sync)
			{
				return _pins.Add(requestor);
			}
		}

		public bool UnPin(object requestor)
		{
			lock (_sync)
			{
				var result = _pins.Remove(requestor);
				CloseIfUnused();
				return result;
			}
		}

		public void SetSelectedRepository(object argument)
		{
			SelectedRepository = argument;
		}

		public void Close()
		{
			lock (_sync)
			{
				_readers.Clear();
				CloseStream();
			}
		}
		#endregion

		#region IMultiplexStreamSource
		public long RegisterReader(MultiplexReadStream reader)
		{
			lock (_sync)
			{
				if (ShouldCountReader(reader))
				{
					_readers.Add(reader);
				}
				var length = AcquireStream().Length;
				if (!_filesize.HasValue)
				{
					QueueEvent(new SetFileSizeEvent(length));
				}
				return length;
			}
		}

		public void UnRegisterReader(MultiplexReadStream reader)
		{
			lock (_sync)
			{
				if (_readers.Remove(reader))
				{
					CloseIfUnused();
				}
			}
		}

		public int ReadAcquiredStream(long position, byte[] buffer, int offset, int count)
		{
			lock (_sync)
			{
				var s = AcquireStream();
				s.Position = position;
				return s.Read(buffer, offset, count);
			}
		}
		#endregion

		private void CloseIfUnused()
		{
			if (_readers.Count == 0 && !(KeepWhenPinned && _pins.Count > 0))
			{
				CloseStream();
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				Close();
			}
			base.Dispose(disposing);
		}
	}
}

/*
 * Encodes log messages as a stream of one-byte tags, each followed by its value, and decodes them
 * back. A message is a MessageContainer tag, its header fields, zero or more ContentContainer
 * sections each closed by EndOfRecord, and a final EndOfRecord. Strings use BinaryWriter's
 * length-prefixed UTF-8 form, times use raw ticks, and integers use IntegerEncoding's
 * variable-length form. Absent optional fields are omitted, and readers accept fields in any
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Common.Logging
{
	public class LogMessageBinarySerializer
	{
		/// <summary>
		/// Tags are written as their numeric value in one byte, so members must keep their
		/// positions for stored streams to read back.
		/// </summary>
		[Common.PersistedEnumValuesAttribute]
		public enum LogElementTag : int
		{
			EndOfRecord,
			MessageContainer,
			MessageHeader,
			MessageID,
			EventCode,
			Source,
			Origin,
			EventTime,
			Severity,
			Application,
			MachineName,
			ProcessIdentifier,
			Sequence,
			ContentHeader,
			ContentContainer,
			ContentType,
			ContentText,
			ContentBinary,
		};

		public LogMessageBinarySerializer()
		{
		}

		/// <summary>
		/// Submits a debug entry headed by this instance padded to 30 characters, only when the
		/// condition holds.
		/// </summary>
		protected void Trace(bool condition, string message, params object[] data)
		{
			if (condition)
			{
				Log.CreateDebug()
					.WithHeader("[{0,-30}] {1}", this, message)
					.WithData(data)
					.Submit();
			}
		}

		protected void Warning(bool condition, string message, params object[] data)
		{
			if (condition)
			{
				Log.CreateWarning()
					.WithHeader("[{0,-30}] {1}", this, message)
					.WithData(data)
					.Submit();
			}
		}

		/// <summary>
		/// The writer leaves the stream open, and nothing follows the last message; readers stop at
		/// end of stream.
		/// </summary>
		public void SerializeToStream(Stream stream, IEnumerable<ILogMessage> messages)
		{
			using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
			{
				this.SerializeToWriter(writer, messages);
			}
		}

		public void SerializeToWriter(BinaryWriter writer, IEnumerable<ILogMessage> messages)
		{
			foreach (var message in messages)
			{
				this.SerializeToWriter(writer, message);
			}
		}

		public IEnumerable<ILogMessage> DeserializeFromStream(Stream stream)
		{
			using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
			{
				// ToList reads every message while the reader is still open.
				return this.DeserializeFromReader(reader).ToList();
			}
		}

		/// <summary>
		/// Yields messages lazily until the stream ends or a top-level EndOfRecord byte appears;
		/// any other top-level tag throws.
		/// </summary>
		public IEnumerable<ILogMessage> DeserializeFromReader(BinaryReader reader)
		{
			while (this.IsReadAvailable(reader))
			{
				var tag = this.ReadTag(reader, true);
				if (tag == LogElementTag.MessageContainer)
				{
					yield return this.DeserializeMessageFromReader(reader);
				}
				else if (tag == LogElementTag.EndOfRecord)
				{
					break;
				}
				else
				{
					throw new ApplicationException("E4285-08: tag " + tag.ToString() + " was unexpected.");
				}
			}
		}

		/// <summary>
		/// Header and Application throw when null or whitespace, possibly after the container tag
		/// and earlier fields have already been written; the rest are written only when present or
		/// nonzero.
		/// </summary>
		private void SerializeToWriter(BinaryWriter writer, ILogMessage message)
		{
			WriteTag(writer, LogElementTag.MessageContainer);
			this.WriteString(writer, LogElementTag.MessageHeader, message.Header, false);
			this.WriteString(writer, LogElementTag.MessageID, message.Key, true);
			this.WriteString(writer, LogElementTag.EventCode, message.EventCode, true);
			this.WriteString(writer, LogElementTag.Application, message.Application, false);
			this.WriteString(writer, LogElementTag.Source, message.Source, true);
			this.WriteString(writer, LogElementTag.Origin, message.Origin, true);
			this.WriteString(writer, LogElementTag.MachineName, message.MachineName, true);
			this.WriteString(writer, LogElementTag.ProcessIdentifier, message.ProcessIdentifier, true);
			this.WriteDateTime(writer, LogElementTag.EventTime, message.EventTime, true);
			this.WriteInt64(writer, LogElementTag.Severity, (Int32)message.Severity, true);
			this.WriteInt64(writer, LogElementTag.Sequence, message.Sequence, true);
			if (message.Body != null)
			{
				foreach (var content in message.Body)
				{
					WriteTag(writer, LogElementTag.ContentContainer);
					this.SerializeToWriter(writer, content);
				}
			}
			WriteTag(writer, LogElementTag.EndOfRecord);
		}

		private void SerializeToWriter(BinaryWriter writer, ILogMessageContent content)
		{
			this.WriteString(writer, LogElementTag.ContentType, content.ContentType, true);
			// A null payload writes only the type; unsupported payload types are logged and
			// dropped the same way.
			switch (content.Content as Object)
			{
				case null:
					break;
				case String text:
					this.WriteString(writer, LogElementTag.ContentText, text, true);
					break;
				case Byte[] binary:
					this.WriteBinary(writer, LogElementTag.ContentBinary, binary, true);
					break;
				default:
					Log.Warning("W4284-09: content [{0}] was not accepted, ignored.", content.Content.GetType().FullName);
					break;
			}
			WriteTag(writer, LogElementTag.EndOfRecord);
		}

		private ILogMessage DeserializeMessageFromReader(BinaryReader reader)
		{
			var tag = default(LogElementTag);
			var result = new ArchivedLogMessage();
			var contents = default(List<ArchivedLogContent>);
			// ReadTag here does not treat end of stream as a record end, so a message cut short
			// throws; an unknown tag throws because its value length is unknown.
			while ((tag = this.ReadTag(reader)) != LogElementTag.EndOfRecord)
			{
				switch (tag)
				{
					case LogElementTag.MessageHeader:
						result.Header = reader.ReadString();
						continue;
					case LogElementTag.MessageID:
						result.Key = reader.ReadString();
						continue;
					case LogElementTag.EventCode:
						result.EventCode = reader.ReadString();
						continue;
					case LogElementTag.Source:
						result.Source = reader.ReadString();
						continue;
					case LogElementTag.Origin:
						result.Origin = reader.ReadString();
						continue;
					case LogElementTag.EventTime:
						result.EventTime = this.ReadDateTime(reader);
						continue;
					case LogElementTag.Severity:
						result.Severity = (LogSeverity)this.ReadVarInteger(reader);
						continue;
					case LogElementTag.Application:
						result.Application = reader.ReadString();
						continue;
					case LogElementTag.MachineName:
						result.MachineName = reader.ReadString();
						continue;
					case LogElementTag.ProcessIdentifier:
						result.ProcessIdentifier = reader.ReadString();
						continue;
					case LogElementTag.Sequence:
						result.Sequence = this.ReadVarInteger(reader);
						continue;
					case LogElementTag.ContentContainer:
						contents = contents ?? new List<ArchivedLogContent>();
						contents.Add(this.DeserializeContentFromReader(reader));
						continue;
					default:
						throw new ArgumentException("E4284-10: log message element " + tag.ToString() + " was not accepted.");
				}
			}
			// Body stays null when no content section was read.
			result.Body = contents?.ToArray();
			return result;
		}

		private ArchivedLogContent DeserializeContentFromReader(BinaryReader reader)
		{
			var tag = default(LogElementTag);
			var result = new ArchivedLogContent();
			// Other tags fall through without reading a value; if text and binary both occur, the
			// later one wins.
			while ((tag = this.ReadTag(reader)) != LogElementTag.EndOfRecord)
			{
				switch (tag)
				{
					case LogElementTag.ContentType:
						result.ContentType = reader.ReadString();
						continue;
					case LogElementTag.ContentText:
						result.Content = reader.ReadString();
						continue;
					case LogElementTag.ContentBinary:
						result.Content = this.ReadVarBuffer(reader);
						continue;
				}
			}
			return result;
		}

		public static void WriteTag(BinaryWriter writer, LogElementTag tag)
		{
			writer.Write((Byte)tag);
		}

		private LogElementTag ReadTag(BinaryReader reader, Boolean expecteof = false)
		{
			try
			{
				return (LogElementTag)reader.ReadByte();
			}
			catch (EndOfStreamException e)
			{
				if (expecteof)
				{
					// Only the top-level loop passes expecteof, which turns the end of a
					// non-seekable stream into a clean stop.
					return LogElementTag.EndOfRecord;
				}
				throw e.PreserveStackTrace();
			}
		}

		private void WriteString(BinaryWriter writer, LogElementTag tag, String value, Boolean optional = false)
		{
			// Whitespace-only strings count as absent, so they never round-trip; a required one
			// throws.
			value = (String.IsNullOrWhiteSpace(value) ? null : value);
			if (value == null)
			{
				if (!optional)
				{
					throw new ApplicationException("E4284-04: log message element " + tag.ToString() + " was required.");
				}
			}
			else
			{
				WriteTag(writer, tag);
				writer.Write(value);
			}
		}

		private void WriteBinary(BinaryWriter writer, LogElementTag tag, Byte[] value, Boolean optional = false)
		{
			if (value == null)
			{
				if (!optional)
				{
					throw new ApplicationException("E4284-08: log message element " + tag.ToString() + " was required.");
				}
			}
			else
			{
				WriteTag(writer, tag);
				// The layout is tag, byte count, then raw bytes; an empty array is written with
				// count zero.
				this.WriteVarInteger(writer, value.Length);
				writer.Write(value);
			}
		}

		private Byte[] ReadVarBuffer(BinaryReader reader)
		{
			var count = this.ReadVarInteger(reader);
			var result = new Byte[count];
			var offset = 0;
			// Read may return fewer bytes than asked, so it loops; zero means the stream ended
			// early.
			while (offset < result.Length)
			{
				var read = reader.Read(result, offset, result.Length - offset);
				if (read == 0)
				{
					throw new EndOfStreamException();
				}
				offset += read;
			}
			return result;
		}

		private void WriteVarInteger(BinaryWriter writer, Int64 value)
		{
			Int32 count;
			var buffer = new Byte[12];
			// Encode fills the 12-byte buffer and returns how many bytes it used; only those are
			// written.
			count = IntegerEncoding.Encode(value, buffer);
			writer.Write(buffer, 0, count);
		}

		private void WriteInt64(BinaryWriter writer, LogElementTag tag, Int64 value, Boolean optional = false)
		{
			// Every caller passes optional, so a zero severity or sequence writes no bytes.
			if (value != 0 || !optional)
			{
				WriteTag(writer, tag);
				this.WriteVarInteger(writer, value);
			}
		}

		private Int64 ReadVarInteger(BinaryReader reader)
		{
			return IntegerEncoding.Decode(() =>
			{
				// Decode pulls bytes one at a time; an exhausted seekable stream throws
				// InvalidOperationException here, while a non-seekable one throws
				// EndOfStreamException from ReadByte.
				if (this.IsReadAvailable(reader))
				{
					return reader.ReadByte();
				}
				throw new InvalidOperationException("E4284-06: reached end of file while reading an integer value from the stream.");
			});
		}

		private Boolean IsReadAvailable(BinaryReader reader)
		{
			var stream = reader.BaseStream;
			// Non-seekable streams always report data, so their end shows up only as an exception
			// from a read.
			return !stream.CanSeek || stream.Position < stream.Length;
		}

		private void WriteDateTime(BinaryWriter writer, LogElementTag tag, DateTime value, Boolean optional = false)
		{
			// Tick zero counts as absent; only Ticks are written, so the value reads back with
			// Unspecified kind.
			if (default(DateTime) == value)
			{
				if (!optional)
				{
					throw new ApplicationException("E4284-07: log message element " + tag.ToString() + " was required.");
				}
			}
			else
			{
				WriteTag(writer, tag);
				writer.Write(value.Ticks);
			}
		}

		private DateTime ReadDateTime(BinaryReader reader)
		{
			return new DateTime(reader.ReadInt64());
		}
	}
}

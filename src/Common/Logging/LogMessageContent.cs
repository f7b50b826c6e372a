/*
 * Pairs a log payload with a content type; the serializer reads Content and keeps it only as a
 * string or byte array, which the text and binary forms supply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Common.Logging
{
	public abstract class LogMessageContent : ILogMessageContent
	{
		public String ContentType
		{
			get;
			private set;
		}

		public abstract Object Content
		{
			get;
		}

		protected LogMessageContent(String contenttype)
		{
			this.ContentType = contenttype;
		}
	}

	public class LogMessageTextContent : LogMessageContent
	{
		public String Text
		{
			get;
			private set;
		}

		public override Object Content => this.Text;

		public LogMessageTextContent(String data, String contenttype = "text/plain")
			: base(contenttype)
		{
			this.Text = data;
		}
	}

	public class LogMessageBinaryContent : LogMessageContent
	{
		public Byte[] Data
		{
			get;
			private set;
		}

		public override Object Content => this.Data;

		public LogMessageBinaryContent(Stream content, String contenttype = "application/octet-stream")
			: base(contenttype)
		{
			var ms = new MemoryStream();
			// Copies from the stream's current position to its end; the stream is left open.
			content.CopyTo(ms);
			this.Data = ms.ToArray();
		}

		public LogMessageBinaryContent(Byte[] data, String contenttype = "application/octet-stream")
			: base(contenttype)
		{
			// The caller's array is kept, not copied.
			this.Data = data;
		}
	}
}

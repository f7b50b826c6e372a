/*
 * Wraps a seekable stream that holds a sequence of top-level XML elements with no enclosing root:
 * a WalletParameters element first, then appended ledger elements. Reading goes through one lazily
 * created fragment-level XmlReader that ReadNextDocument advances element by element. Parameters
 * are parsed lazily from the first element that reader yields, so Parameters must be read before
 * callers pull ledger documents. Writes only append: WriteParameters needs an empty stream and
 * WriteAsync needs the position at the end. CaptureCurrent and CaptureResume record, and later
 * verify, a position together with a digest of every byte before it.
 */
using Applications.Chat.Data.Wallet;
using Common;
using Common.Xml;
using Security.Streams;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace Applications.Chat.Services.Wallet
{
	/// <remarks>
	///  Structure and content:
	///  <code>
	///   (1) Parameters document — defines the account.
	///   (2) AccountBook document — containing the ledger.
	///   (3) AccountBook document ...
	///  </code>
	/// </remarks>
	public sealed class AccountXmlDocument : IDisposable
	{
		/// <summary>
		/// Namespace that ValidateParameters demands on the parameters root; WriteParameters and
		/// CopyTo emit their elements in it.
		/// </summary>
		public const string AdfNamespaceURI = "urn:bralera.com:adf4591";

		/// <summary>
		/// Held as Lazy so that InvalidateReader can reset the reader and the parsed parameters
		/// without reading anything.
		/// </summary>
		private Lazy<XmlReader> _reader;
		private Lazy<WalletAccountParameters> _wap;

		/// <summary>
		/// Fragment conformance lets one reader walk several top-level elements. CloseInput false
		/// keeps Content open when a reader is disposed, as in CopyTo.
		/// </summary>
		private static readonly XmlReaderSettings ReaderSettings = new XmlReaderSettings()
		{
			ConformanceLevel = ConformanceLevel.Fragment,
			CloseInput = false,
		};

		private int ID { get; }

		private Stream Content { get; }

		public WalletAccountParameters Parameters => _wap.Value;

		private XmlReader Reader => _reader.Value;

		public AccountXmlDocument(Stream content)
		{
			ID = Common.ObjectNumberFactory.GetNextID();

			content = content ?? throw new ArgumentNullException(nameof(content));

			// Seeking is required because the reader, CopyTo and ComputeChecksum all rewind to
			// offset zero, and the latter two restore the caller's position.
			if (!content.CanSeek)
			{
				throw new NotSupportedException("E4591-06: seekable stream required.");
			}

			Content = content;

			// Only sets up the lazy values; nothing is read until Parameters or ReadNextDocument
			// is first used.
			InvalidateReader();
		}

		private bool Verbose => ClassTrace.IsTraceEnabled(typeof(AccountXmlDocument));

		public override string ToString() =>
			GetType().Name + "(" + ID.ToString() + ")";

		[System.Diagnostics.Conditional("DEBUG")]
		private void Trace(bool condition, String message, params Object[] data)
		{
			if (condition)
			{
			}
		}

		[System.Diagnostics.Conditional("DEBUG")]
		private void Trace(bool condition, LogSeverity severity, String message, params Object[] data)
		{
			if (condition)
			{
				Common.Log.Create(severity)
					.WithHeader("[{0,-30}] {1}", this, message)
					.WithData(data)
					.Submit();
			}
		}

		private void Check(bool condition, string message = null)
		{
			if (!condition)
			{
				throw new System.ApplicationException(message ?? "E4592-01: CHAT account XML check.");
			}
		}

		/// <summary>
		/// The document owns the stream: disposing it disposes Content.
		/// </summary>
		public void Dispose()
		{
			Content.Dispose();
		}

		private void InvalidateReader()
		{
			// A reader that was never created has consumed nothing, so it is kept. A reader that
			// was used is replaced, so the next read restarts at offset zero. The parameters are
			// always reset so they are parsed again.
			if (this._reader == null || this._reader.IsValueCreated)
			{
				_reader = new(ValidateReader);
			}
			_wap = new(ValidateParameters);
		}

		private XmlReader ValidateReader()
		{
			// Rewinds because earlier writes or checks may have left the stream anywhere.
			Content.Position = 0;

			var result = XmlReader.Create(Content, ReaderSettings);

			return result;
		}

		private WalletAccountParameters ValidateParameters()
		{
			WalletAccountParameters result;

			// An empty stream yields null without creating the reader, and so does a stream with
			// no element. WriteParameters relies on that null.
			if (0 < Content.Length && ReadNextDocument() is XmlDocument unit)
			{
				Check(unit.DocumentElement != null);

				var element = unit.DocumentElement;

				Check(element != null);
				// A root in any other namespace is rejected with an ApplicationException, even
				// when its local name matches.
				Check(element.NamespaceURI == AdfNamespaceURI, "E4592-09: wallet namespace expected.");

				Check(element.LocalName == "WalletParameters");

				// Unit is read with a second argument of true, unlike the other three attributes.
				// WriteParameters writes Unit only when it is set.
				result = new WalletAccountParameters()
				{
					Label = element.ReadAttributeString("Label"),
					Scheme = element.ReadAttributeString("Scheme"),
					Owner = element.ReadAttributeString("Owner"),

					Unit = element.ReadAttributeString("Unit", true),
				};
			}
			else
			{
				result = null;
			}

			return result;
		}

		/// <summary>
		/// CaptureResume later succeeds only if this position is still the stream length, so a
		/// capture is only useful when it is taken at the end of the content.
		/// </summary>
		public async Task<AccountXmlCapture> CaptureCurrent()
		{
			var result = new AccountXmlCapture();

			result.Position = this.Content.Position;
			result.Digest =  await this.ComputeChecksum(result.Position);

			return result;
		}

		/// <summary>
		/// Returns true, and moves to the captured position, only when the bytes before it hash to
		/// the same digest and nothing was appended after it. Any failure returns false instead of
		/// throwing, including a position beyond the current length or a null capture.
		/// </summary>
		public async Task<Boolean> CaptureResume(AccountXmlCapture capture)
		{
			bool result;

			try
			{
				var digest = await this.ComputeChecksum(capture.Position);

				Check(digest.SequenceEqual(capture.Digest), "E5126-17: bad digest.");
				Check(capture.Position == this.Content.Length, "E5126-18: EOF expected.");

				this.Content.Position = capture.Position;

				result = true;
			}
			catch (Exception)
			{
				result = false;
			}

			return result;
		}

		/// <summary>
		/// Emits the whole stream as one well-formed document by wrapping every top-level element
		/// in an AccountBook element. It uses its own reader, so the shared Reader keeps its place,
		/// and it restores the stream position afterwards.
		/// </summary>
		public void CopyTo(XmlWriter writer)
		{
			var cp = Content.Position;

			try
			{
				Content.Position = 0;

				using (var reader = XmlReader.Create(Content, ReaderSettings))
				{
					writer.WriteStartDocument();
					writer.WriteStartElement("AccountBook", AdfNamespaceURI);

					while (reader.Read())
					{
						// Only elements, text, CDATA, comments and end tags are copied.
						// Whitespace, processing instructions and other node kinds are dropped.
						switch (reader.NodeType)
						{
							case XmlNodeType.Element:
							{
								writer.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
								writer.WriteAttributes(reader, true);

								// The reader produces no EndElement node for an empty element, so
								// the element is closed here.
								if (reader.IsEmptyElement)
								{
									writer.WriteEndElement();
								}
								break;
							}

							case XmlNodeType.Text:
							{
								writer.WriteString(reader.Value);
								break;
							}

							case XmlNodeType.CDATA:
							{
								writer.WriteCData(reader.Value);
								break;
							}

							case XmlNodeType.Comment:
							{
								writer.WriteComment(reader.Value);
								break;
							}

							case XmlNodeType.EndElement:
							{
								writer.WriteFullEndElement();
								break;
							}
						}
					}

					// Also closes the AccountBook element, because WriteEndDocument ends every
					// element still open.
					writer.WriteEndDocument();
				}
			}
			finally
			{
				this.Content.Position = cp;
			}
		}

		/// <summary>
		/// Loads the next top-level element as a separate XmlDocument, and returns null once the
		/// reader is exhausted. A DevelopmentContainer element is not returned itself: Read steps
		/// into it, so its child elements come back as documents.
		/// </summary>
		public XmlDocument ReadNextDocument()
		{
			XmlDocument next = null;

			do
			{
				Reader.MoveToContent();

				if (Reader.NodeType == XmlNodeType.Element && Reader.LocalName != "DevelopmentContainer")
				{
					next = new XmlDocument();
					next.Load(Reader.ReadSubtree());
					// Moves past the loaded subtree, so the next call starts at the following
					// sibling.
					Reader.Skip();
					break;
				}
			}
			while (Reader.Read());

			return next;
		}

		/// <summary>
		/// Appends a newline, then a comment with the machine name and UTC timestamp, then the
		/// element. Everything is built in a memory buffer first, so the stream receives it in one
		/// copy. Throws unless the position is already at the end.
		/// </summary>
		public async System.Threading.Tasks.Task WriteAsync(XmlElement element)
		{
			var buffer = new MemoryStream();

			Check(this.Content.Position == this.Content.Length, "E5126-13: bad stream position.");

			var startpos = this.Content.Position;

			try
			{
				var encoding = new UTF8Encoding(false);

				// leaveOpen is true, so disposing the text writer flushes into the buffer without
				// closing it. The XmlWriter below then appends after the comment.
				using (var txw = new StreamWriter(buffer, encoding, 256, true))
				{
					txw.WriteLine();
					txw.WriteLine("<!-- R4593-01: " + Environment.MachineName + ", " + DateTime.UtcNow.ToString("O") +" -->");
				}
					
				// The declaration is omitted because the output lands in the middle of a fragment
				// stream.
				using (var writer = XmlWriter.Create(buffer, new XmlWriterSettings()
				{
					OmitXmlDeclaration = true,
					CloseOutput = false,
					Indent = true,
				}))
				{
					element.WriteTo(writer);
				}

				// The buffer must be rewound, or CopyToAsync would copy nothing.
				buffer.Position = 0;
				await buffer.CopyToAsync(this.Content);

				await this.Content.FlushAsync();
			}
			finally
			{
				buffer.Dispose();
			}
		}

		public void WriteParameters(WalletAccountParameters p)
		{
			Check(this.Content.Length == 0, "E4597-03: account file is not empty.");
			// On an empty stream, reading Parameters returns null without creating the reader.
			Check(this.Parameters == null, "E4597-02: parameters were already assigned.");

			var target = this.Content;
			var settings = new XmlWriterSettings()
			{
				OmitXmlDeclaration = true,
				Indent = true,
				CloseOutput = false,
			};

			using (var xw = XmlWriter.Create(target, settings))
			{
				xw.WriteStartElement("WalletParameters", AdfNamespaceURI);
				xw.WriteAttributeString("Label", p.Label);
				xw.WriteAttributeString("Owner", p.Owner);
				xw.WriteAttributeString("Scheme", p.Scheme);
				if (p.Unit != null)
				{
					xw.WriteAttributeString("Unit", p.Unit);
				}
				xw.WriteEndElement();
			}

			this.Content.Flush();
			// Without this reset, the cached null Parameters would persist.
			this.InvalidateReader();
		}

		/// <summary>
		/// Hashes the bytes from offset zero up to toposition through a SHA256DigestWriteStream,
		/// and restores the caller's position in every case. A toposition past the end throws,
		/// which CaptureResume turns into false.
		/// </summary>
		private async Task<byte[]> ComputeChecksum(long toposition)
		{
			Check(toposition <= this.Content.Length, "E5126-16: bad position.");

			var savedposition = this.Content.Position;

			try
			{
				this.Content.Position = 0;

				using (var digestor = new SHA256DigestWriteStream(null))
				{
					await this.Content.CopySectionAsync(digestor, toposition);
					return digestor.GetDigest();
				}
			}
			finally
			{
				this.Content.Position = savedposition;
			}
		}
	}
}

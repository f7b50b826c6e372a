/*
 * Builds a chat posting as a ChangeSet holding an HTML body made from the given content through an
 * embedded XSLT, the resolved attachments and, when needed, a posting manifest, optionally nested
 * under a name derived from the change time. Callers configure the generator with WithContent,
 * WithAttachments and WithPermissions, then read ChangeSet. The result, change time, item name and
 * manifest are lazy, so each is computed on first access and cached. After ChangeSet has been
 * read, WithContent and WithAttachments throw instead of changing the cached result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Xsl;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Content;
using DORLERIA.Extensions;
using DORLERIA.Manifest;
using DORLERIA.Publications.Data;
using Applications.Chat.Data;
using Common;
using Common.Collections;

namespace Applications.Chat.Converters
{
	partial class ChatItemGenerator
	{
		/// <summary>
		/// Evaluated at most once. WithContent and WithAttachments check IsValueCreated to reject
		/// changes after evaluation.
		/// </summary>
		readonly Lazy<ChangeSet>                       _result;
		readonly Lazy<DateTime>                        _changetime;
		readonly Lazy<IPublicationManifestTemplate>    _manifesttemplate;
		readonly Lazy<string>                          _itemname;

		/// <summary>
		/// Stays null until WithPermissions receives a non-null sequence. ValidateResult and
		/// GenerateBody treat null and empty alike and skip permissions in both cases.
		/// </summary>
		OrderedSet<string>                             _givenpermissions;
		List<object>                                   _givenattachments;
		string                                         _givencontent;

		public ChangeSet ChangeSet => _result.Value;

		public DateTime ChangeTime => _changetime.Value;

		public Boolean IncludeItemName { get; set; }

		public String ItemName => _itemname.Value;

		protected ICollectionManager Manager { get; }

		protected IPublicationManifestTemplate ManifestTemplate => _manifesttemplate.Value;

		public ChatItemGenerator(ICollectionManager manager)
		{
			Manager                          = manager;
			IncludeItemName                  = true;

			_givenattachments                = new List<object>();

			// Lazy so that the manifest only exists if something touches ManifestTemplate;
			// ValidateResult uses IsValueCreated to decide whether to emit manifest.xml.
			_manifesttemplate                = new Lazy<IPublicationManifestTemplate>(ValidateManifestTemplate);
			_changetime                      = new Lazy<DateTime>                    (ValidateChangeTime);
			_itemname                        = new Lazy<string>                      (ValidateItemName);
			_result                          = new Lazy<ChangeSet>                   (ValidateResult);
		}

		protected void Trace(Boolean condition, String message, params Object[] data)
		{
			if(condition)
			{
				// The header left-aligns the generator's string form in a 30-character column
				// before the message.
				Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
			}
		}

		private IPublicationManifestTemplate ValidateManifestTemplate()
		{
			var retval                       = XmlManifestFactory.Create(ManifestKind.Posting);

			// Each generator's manifest gets a fresh random identifier in "urn:uuid:" form.
			retval.SetPropertyText("PublicationIdentifier", "urn:uuid:" + Guid.NewGuid().ToString("D"), false);

			return retval;
		}

		private String ValidateItemName()
		{
			// Reading ItemName forces ChangeTime, so the name and the change-set time always come
			// from the same value.
			return ChangeTime.EncodeBase36();
		}

		private DateTime ValidateChangeTime()
		{
			return UniqueTimeSource.GetUniqueTime();
		}

		private ChangeSet ValidateResult()
		{
			// Order matters: attachments may add references to ManifestTemplate and permissions
			// are written to it next, so the manifest must be included last to contain both.
			var retval                       = ChangeSetFactory.CreateChangeSet().WithChangeTime(ChangeTime);

			GenerateBody(retval, _givencontent);

			if(_givenattachments != null)
			{
				IncludeAttachments(retval, _givenattachments);
			}

			// Permissions end up in two places: the manifest here and the body's data-permissions
			// attribute in GenerateBody.
			if(0 < (_givenpermissions?.Count ?? 0))
			{
				ManifestTemplate.SetPropertyText("PostingPermissions", _givenpermissions.ToSeparatorList(" "), false);
			}

			// If no attachment reference or permission created the template, no manifest.xml is
			// added at all.
			if(_manifesttemplate.IsValueCreated)
			{
				IncludeManifest(retval, ManifestTemplate);
			}

			if(IncludeItemName)
			{
				// Nests every element under the item name, so "body.html" is placed beneath the
				// encoded change time.
				retval = retval.PrependPath(new[] { ItemName }, Template.invalid);
			}

			return retval;
		}

		public ChatItemGenerator WithAttachments(IEnumerable<object> attachments)
		{
			if(_result.IsValueCreated)
				throw new InvalidOperationException("E4821-03: change-set was already evaluated.");

			if(attachments != null)
			{
				_givenattachments.AddRange(attachments);
			}

			return this;
		}

		public ChatItemGenerator WithContent(String content)
		{
			if(_result.IsValueCreated)
				throw new InvalidOperationException("E4821-04: change-set was already evaluated.");

			_givencontent = content;

			return this;
		}

		public ChatItemGenerator WithPermissions(IEnumerable<string> permissions)
		{
			if(permissions != null)
			{
				// Repeated calls accumulate into one set rather than replacing earlier
				// permissions.
				_givenpermissions                = _givenpermissions ?? new OrderedSet<String>();
				_givenpermissions.AddRange(permissions);
			}

			return this;
		}

		private XslCompiledTransform GetTransform()
		{
			var retval                       = new XslCompiledTransform();

			// The stylesheet is read from the assembly resource and compiled on every call;
			// ValidateResult reaches this once through GenerateBody.
			using(var s = GetType().Assembly.GetResourceStream("ChatItemHtmlTransform.xslt"))
			using(var x = XmlReader.Create(s))
			{
				retval.Load(x);
			}

			return retval;
		}

		private void GenerateBody(ChangeSet cset, String content)
		{
			var doc                          = ChatBodyXmlDocument.LoadHtmlFragment(content);

			if(0 < (_givenpermissions?.Count ?? 0))
			{
				doc.DocumentElement.SetAttribute("data-permissions", _givenpermissions.ToSeparatorList(" "));
			}

			// Absolute links to user-visible entries are rewritten and the entries are added to
			// the same change set, so "/a/b/pic.png" becomes "pic.png".
			doc.TranslateURIs(uri => TranslateURI(cset, uri));

			var outStream                    = new MemoryStream();
			var compiledTransform            = GetTransform();

			using(var writer = XmlWriter.Create(outStream, new XmlWriterSettings
			{
				Indent           = true,
			}))
			{
				compiledTransform.Transform(doc, null, writer);
			}

			// Rewinds the stream so the file content is read from the first byte instead of the
			// end of the written output.
			outStream.Position               = 0;

			var change                       = ChangeSetFactory.File("body.html", new AdHocStreamContent(outStream, true), null, null);

			cset.AddElement(change);
		}

		private String TranslateURI(ChangeSet cset, String argument)
		{
			String retval;

			// Only arguments starting with "/" are looked up; relative links and URIs with a
			// scheme pass through unchanged.
			if(argument.StartsWith("/"))
			{
				PathElements abspath = PathBuilder.Parse(argument);
				var stats = Manager.GetStats(out ICollectionManagerEntry _, abspath);
				// Missing or hidden entries keep their original text and add nothing to the change
				// set.
				if(stats != null && stats.Kind.IsUserVisible())
				{
					cset.AddElement(stats);
					retval = abspath.Last();
				}
				else
				{
					retval = argument;
				}
			}
			else
			{
				retval = argument;
			}

			return retval;
		}

		private void IncludeManifest(ChangeSet cset, IPublicationManifestTemplate manifest)
		{
			var content                      = new MemoryStream();
			manifest.Save(content);
			content.Position                 = 0;

			var change                       = ChangeSetFactory.File("manifest.xml", new AdHocStreamContent(content, true), null, null);

			cset.AddElement(change);

			Trace(true, "M5108-29: including posting manifest:", manifest.ToDebugString());
		}

		private void IncludeAttachments(ChangeSet result, IEnumerable<object> attachments)
		{
			IChangeContainer container = result;

			foreach(var attachment in attachments)
			{
				Trace(false, $"R4814-16: include attachment [{attachment}]:", attachment.ToDebugString());

				// Each attachment is handled by its runtime type; any other type throws, which
				// aborts evaluation of ChangeSet.
				if(attachment is FileUploadResult upload)
				{
					IncludeFileUpload(container, upload);
				}
				else if(attachment is PublicationReference pubref)
				{
					IncludePublicationReference(pubref);
				}
				else
				{
					throw new NotSupportedException($"W4814-17: attachment [{attachment}] was not supported.");
				}
			}
		}

		/// <param name="upload">
		/// <para>An object representing an upload file.</para>
		/// </param>
		private void IncludeFileUpload(IChangeContainer container, FileUploadResult upload)
		{
			var abspath                      = PathBuilder.Parse(upload.WorkspaceURI);
			var attach                       = Manager.GetStats(out ICollectionManagerEntry _, abspath);

			// A path that does not resolve to a user-visible entry throws FileNotFoundException
			// with the quoted rooted path.
			if(!attach.IsUserVisible())
			{
				throw new System.IO.FileNotFoundException($"E4821-02: attachment file {abspath.ToRootedPath().Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not found.");
			}

			Log.CreateRestraint().WithHeader("R4821-01: TODO: @IncludeFileUpload permission check on " + abspath.ToRootedPath() + ".")
			                     .Submit();

			container.AddElement(attach);

			// Uploads without an embedding template are recorded as "Attachment" references, which
			// creates the manifest and makes ValidateResult include it.
			if(upload.EmbeddingTemplate is null)
			{
				ManifestTemplate.AddReference(new PublicationReference
				{
					PublicationIdentifier   = attach.Name,
					Relation                = "Attachment",
				});
			}
		}

		#region T:Context

		/// <summary>
		/// Holds the change set passed to its constructor.
		/// </summary>
		class Context
		{
			public ChangeSet ChangeSet { get; }

			public Context(ChangeSet cset)
			{
				ChangeSet = cset;
			}
		}
		#endregion
	}
}

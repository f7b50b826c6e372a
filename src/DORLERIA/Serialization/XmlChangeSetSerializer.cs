/*
 * Converts change sets to and from XML. Writing emits a "cs" root in DefaultNamespaceURI carrying
 * time, id, author and snapshot attributes, then recursively nested "e" elements, each with an
 * optional "c" child holding stream-content or IXmlSerializable content. Reading picks a format
 * from the root's namespace: a namespace-less "h" root is version 10, where each element names a
 * path that expands into a chain of directory changes, and a DefaultNamespaceURI "cs" root is
 * version 11 with directly nested elements. A repository given at construction selects
 * repository-specific stream content on write and is attached to stream content on read.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using DORLERIA.Changes;
using DORLERIA.Interfaces;
using DORLERIA.Extensions;
using DORLERIA.Streams;

using Common;
using Common.Xml;


namespace DORLERIA.Serialization
{
    [IncludeType(typeof(XmlAttributeExtensions))]
    public class XmlChangeSetSerializer : IChangeSetSerializer, IXmlSerializer
    {
        private bool _indent;
        /// <summary>
        /// When non-null, WriteContent first tries to write the content's variant for this
        /// repository, and ReadStreamContent binds every stream content it reads to it.
        /// </summary>
        private object _selectedrepository;
        /// <summary>
        /// Besides naming the written root, a reader whose root is in this namespace is parsed as
        /// version 11.
        /// </summary>
        public const string DefaultNamespaceURI = "quasadex:dorleria";
        /// <summary>
        /// Compared with the content child's namespace, a colon and its local name to recognise
        /// stream content while reading.
        /// </summary>
        public const string StreamContentKey = "quasadex:dorleria:stream";

		/// <summary>
		/// One context per nesting level while writing; child contexts leave _cset null, so Top
		/// walks up the Parent chain to the root change set, whose author lets nested elements omit
		/// a repeated author.
		/// </summary>
		class WriteContext
		{
			private readonly ChangeSet _cset;
			public readonly WriteContext Parent;
			public readonly XmlWriter Writer;
			public readonly IChangeContainer Container;
			public ChangeSet Top => Parent == null ? _cset : Parent.Top;
			
			public WriteContext(XmlWriter writer, ChangeSet cset)
			{
				_cset = cset;
				Writer = writer;
				Container = cset;
			}

			public WriteContext(WriteContext parent, Change change)
			{
				Parent = parent;
				Writer = parent.Writer;
				Container = change;
			}
		}

		/// <summary>
		/// Carries the format version and inherited author down the element tree; Parent is the
		/// container that newly read changes are added to, and ChangeTime is the default time that
		/// version 10 segments fall back on.
		/// </summary>
		class ReadContext
		{
			public readonly int Version;
			public DateTime? ChangeTime;
			public readonly IChangeContainer Parent;
			public readonly object Author;

			public ReadContext(ChangeSet cs, int version)
			{
				Parent = cs;
				ChangeTime = cs.ChangeTime;
				Version = version;
				Author = cs.Author;
			}

			/// <summary>
			/// The author is taken from the parent context rather than from the change, so an
			/// element's own "a" attribute is not passed to its children.
			/// </summary>
			public ReadContext(ReadContext parent, Change change)
			{
				Version = parent.Version;
				Parent = change;
				ChangeTime = change.ChangeTime;
				Author = parent.Author;
			}
		}

		/// <summary>
		/// Runs before any instance exists, so ContentFactory is ready when ReadContent hands
		/// unknown content to it.
		/// </summary>
		static XmlChangeSetSerializer()
		{
			DORLERIA.Content.ContentFactory.Initialize();
		}

		public XmlChangeSetSerializer()
		{
		}

        public XmlChangeSetSerializer(bool indent)
        {
            _indent = indent;
        }

        public XmlChangeSetSerializer(object repository, bool indent)
        {
            _selectedrepository = repository;
            _indent = indent;
        }

        /// <summary>
        /// Leaves out the XML declaration; disposing the writer flushes the output, and by
        /// XmlWriter's default settings the stream itself is left open.
        /// </summary>
        public void Write(ChangeSet cset, Stream stream)
        {
	        var settings = new XmlWriterSettings 
	        { 
		        OmitXmlDeclaration = true, 
		        Indent = _indent
	        };

	        using (XmlWriter writer = XmlWriter.Create(stream, settings))
	        {
		        Write(cset, writer);
	        }
        }

        /// <summary>
        /// Attributes are written before WriteElementCollection because XmlWriter rejects
        /// attributes once child content has started; an author that is neither a string nor an
        /// IChangeSetAuthor makes ConvertAuthor throw.
        /// </summary>
        public void Write(ChangeSet cset, XmlWriter writer)
        {
			writer.WriteStartElement("cs", DefaultNamespaceURI);

			WriteAttribute(writer, "t", cset.ChangeTime);
			WriteAttribute(writer, "id", cset.ID);

			if (cset.Author!=null) 
			{ 
				WriteAttribute(writer, "a", ConvertAuthor(cset.Author)); 
			}
			if (cset.IsSnapshot) 
			{ 
				WriteAttribute(writer, "q", "snapshot"); 
			}
			
			WriteElementCollection(new WriteContext(writer, cset));
			writer.WriteEndElement();
        }

		/// <summary>
		/// Seeking is required because the position is reset to 0, so the whole stream is parsed
		/// whatever its current position; any failure, including the format errors thrown by
		/// Read(XmlReader), is wrapped in an XmlChangeSetSerializationException.
		/// </summary>
		public ChangeSet Read(Stream stream, ChangeSetReadParameters parameters = null)
		{
			if (!stream.CanSeek)
			{
				throw new ArgumentException("E2982-10: DORLERIA change-set serializer requires a seekable stream.");
			}

			ChangeSet cset;

			XmlReader reader = null;
			try
			{
	            stream.Position = 0; 
			    reader = XmlReader.Create(stream);
				cset = Read(reader, parameters);
			}
			catch (Exception x)
			{
				throw new DORLERIA.Exceptions.XmlChangeSetSerializationException("E2320-02: DORLERIA change-set reading error.", x);
			}
			finally
			{
				if (reader!=null) { reader.Dispose(); }
			}

			return cset;
		}


		/// <summary>
		/// Internal format versions; the reader derives them from the root namespace, not from an
		/// attribute.
		/// </summary>
		const int V10 = 10;
		const int V11 = 11;

        /// <summary>
        /// Positions on the root element, checks that its name fits the namespace, fills the
        /// change-set fields from its attributes and then reads its nested elements.
        /// </summary>
        public ChangeSet Read(XmlReader reader, ChangeSetReadParameters parameters = null)
		{
			ChangeSet cset = new ChangeSet();
			parameters = parameters ?? new ChangeSetReadParameters();



			reader.MoveToContent();

			string qname = "cs";
			int version;

			switch (reader.NamespaceURI)
			{
				case "": qname = "h"; version = V10; break;
				case DefaultNamespaceURI: version = V11; break;
				default: throw new DORLERIA.Exceptions.XmlChangeSetSerializationException($"E2027-01: unsupported change-set format {reader.NamespaceURI.Quote()}."); 
			}

            if (reader.LocalName != qname)
			{
				throw new DORLERIA.Exceptions.XmlChangeSetSerializationException($"E2027-02: expected change-set element {qname.Quote()}, found {reader.LocalName.Quote()}."); 
			}

			// Version 10 keeps the id in a "cs" attribute and version 11 in "id"; both decode "t"
			// by detection, so a missing value leaves ChangeTime null.
			if (version == V10)
			{
				cset.ChangeTime = Common.DateTimeEncoding.DecodeDetect(reader.GetAttribute("t"));
				cset.ID = reader.GetAttribute("cs");
			}
			else
			{
				cset.ChangeTime = Common.DateTimeEncoding.DecodeDetect(reader.GetAttribute("t"));
				cset.ID = reader.GetAttribute("id");
			}

			// An author supplied in the parameters overrides the one stored in the file.
			cset.Author = parameters.Author ?? reader.GetAttribute("a");

			// Only the exact value "snapshot" sets the flag; any other or missing value is
			// ignored.
			switch (reader.GetAttribute("q"))
			{
				case "snapshot": cset.IsSnapshot = true; break;
				default:
				break;
			}

			// An empty root such as <cs/> has no children and no end tag, so it is skipped instead
			// of being read as a collection.
			if (reader.IsStartElement() && !reader.IsEmptyElement)
			{
				var wc = new ReadContext(cset, version);

	            reader.ReadStartElement();
	            reader.MoveToContent();

				ReadCollection(reader, cset, wc);
				reader.ReadEndElement();
			}
			else
			{
				reader.Skip();
			}

		    return cset;
		}

		/// <summary>
		/// Accepts only a ChangeSet and throws for any other argument.
		/// </summary>
		void IXmlSerializer.Write(object argument, XmlWriter writer)
		{
			if (argument is ChangeSet cset)
			{
				Write(cset, writer);
			}
			else 
			{
				throw new ArgumentException("E2027-53: XML serializer expected a change-set."); 
			}
        }

		object IXmlSerializer.Read(XmlReader reader)
		{
            return this.Read(reader);
		}




        private void WriteElementCollection(WriteContext wc)
		{
			foreach (Change e in wc.Container.Elements)
			{
				WriteElement(wc, e);
			}
		}




		/// <summary>
		/// Writes the element's name, kind (as the enum name), incarnation and time, then its
		/// content, then its child changes, so the content "c" comes before nested "e" elements.
		/// </summary>
		private void WriteElement(WriteContext wc, Change e)
		{
			XmlWriter writer = wc.Writer;

			writer.WriteStartElement("e");
			writer.WriteAttributeString("n", e.Name);
			writer.WriteAttributeString("k", e.R.Kind.ToString());
			WriteAttribute(writer, "i", e.Incarnation);
			WriteAttribute(writer, "t", e.ChangeTime); 
			// An author equal to the change set's author is left out; on reading, a missing "a"
			// falls back to the inherited author.
			if (e.R.Author != null && !(e.R.Author == wc.Top.Author)) { WriteAuthor(wc, e.R.Author); }

			if (e.Content != null)
			{
				writer.WriteStartElement("c"); 
				WriteContent(writer, e.Content);
				writer.WriteEndElement();
			}

			WriteElementCollection(new WriteContext(wc, e));

			writer.WriteEndElement();
		}




		/// <summary>
		/// ConvertAuthor returns null only for a null argument, so in that case no attribute is
		/// written.
		/// </summary>
		private void WriteAuthor(WriteContext wc, object argument)
		{
			string name = ConvertAuthor(argument);
			if (name != null)
			{
				wc.Writer.WriteAttributeString("a", name);
			}
        }






        /// <summary>
        /// Tries repository-specific stream content first, then plain stream content, then
        /// IXmlSerializable; anything else throws, so content of another type aborts the whole
        /// write.
        /// </summary>
        private void WriteContent(XmlWriter writer, object argument)
        {
            {
                if (_selectedrepository != null)
                {
                    if (argument is IDirectedStreamContent sc)
                    {
                        if (sc.TryGetRepositoryContent(_selectedrepository, out IStreamContent selected))
                        {
                            WriteStreamContent(writer, selected);
                            return;
                        }
                    }
                }
                if (argument is IStreamContent sc2)
                {
                    WriteStreamContent(writer, sc2);
                    return;
                }
                if (argument is IXmlSerializable ixs)
                {
                    ixs.WriteXml(writer);
                    return;
                }
                throw new ArgumentException($"[{this}] object [{argument}] is not XML serializable.");
            }
        }

        /// <summary>
        /// Writes an empty "stream" element whose "sref", "size" and "s" attributes are read back
        /// by ReadStreamContent.
        /// </summary>
        private void WriteStreamContent(XmlWriter writer, IStreamContent sc)
        {
            writer.WriteStartElement("stream", "quasadex:dorleria");

            if (sc.OriginalDigest != null)
            {
                writer.WriteAttributeString("sref", DigestEncoding.Encode(sc.OriginalDigest));
            }

            if (sc.FileSize.HasValue)
            {
                writer.WriteAttributeString("size", sc.FileSize.Value.ToString());
            }

            writer.WriteOptionalAttribute("s", sc.Source);
            
            writer.WriteEndElement();
        }





		/// <summary>
		/// Writes nothing when the value is null; present dates are encoded with EncodeU10 and read
		/// back with DecodeDetect.
		/// </summary>
		private void WriteAttribute(XmlWriter writer, string name, DateTime? value)
		{
			if (value.HasValue)
			{
				writer.WriteAttributeString(name, Common.DateTimeEncoding.EncodeU10(value.Value));
			}
		}


		private void WriteAttribute(XmlWriter writer, string name, string text)
		{
			if (text != null)
			{
				writer.WriteAttributeString(name, text);
			}
		}












        /// <summary>
        /// Loops while the reader sits on an element, so it stops at the parent's end tag; any
        /// element other than "e" aborts the read.
        /// </summary>
        private void ReadCollection(XmlReader reader, IChangeContainer list, ReadContext wc)
        {
            while (reader.NodeType == XmlNodeType.Element)
            {
                if (reader.LocalName != "e")
                {
                    throw new DORLERIA.Exceptions.XmlChangeSetSerializationException("Unexpected element " + reader.LocalName.Quote() + ".");
                }
                ReadElement(reader, wc);
                reader.MoveToContent();
            }
        }




        /// <summary>
        /// The container check is taken before the attribute readers run because an empty "e" has
        /// no end tag and must be skipped instead; nested "e" elements are read with a context
        /// whose Parent is this change, so they attach beneath it.
        /// </summary>
        private void ReadElement(XmlReader reader, ReadContext rc)
        {
            Change e;

            bool containsContentElements = false;

            bool container = reader.IsStartElement() && !reader.IsEmptyElement;

            if (rc.Version == V10)
            {
                e = ReadElementV10(reader, rc);
            }
            else
            {
                e = ReadElementV11(reader, rc);
            }

            if (container)
            {
                reader.ReadStartElement("e");
                reader.MoveToContent();
                var rc2 = new ReadContext(rc, e);
                while (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.LocalName == "c")
                    {
                        // At most one "c" element is accepted per change, in any position among
                        // the nested elements.
                        if (containsContentElements)
                        {
                            throw new DORLERIA.Exceptions.XmlChangeSetSerializationException("Multiple content elements are not allowed.");
                        }

                        e = e.WithContent(ReadContent(reader));
                        containsContentElements = true;
                    }
                    else
                    {
                        ReadElement(reader, rc2);
                    }
                    reader.MoveToContent();
                }
                reader.ReadEndElement();
            }
            else
            {
                reader.Skip(); // An empty list element
            }
        }

        /// <summary>
        /// A missing or unknown kind leaves the template at its default value because the TryParse
        /// result is ignored; a missing "a" falls back to the inherited author.
        /// </summary>
        private Change ReadElementV11(XmlReader reader, ReadContext rc)
        {
            Change e;

            string name = reader.GetAttribute("n");

            object author = reader.GetAttribute("a") ?? rc.Author;

            Template template;

            DateTime? changetime = Common.DateTimeEncoding.DecodeDetect(reader.GetAttribute("t"));
            DateTime? incarnation = Common.DateTimeEncoding.DecodeDetect(reader.GetAttribute("i"));
            Enum.TryParse(reader.GetAttribute("k"), out template);

            var r = new ChangeRadical(template, incarnation, changetime, null, author, 0);

            e = new Change(name, r);
            rc.Parent.AddElement(e);
            return e;
        }

        /// <summary>
        /// A version 10 element names a whole path: each segment becomes a change nested in the
        /// previous one, all but the last as Directory and the last with the stated kind, and the
        /// deepest change is returned so content and children attach to it.
        /// </summary>
        private Change ReadElementV10(XmlReader reader, ReadContext wc)
        {
            string pathname = reader.GetAttribute("rn"); //required V10
            Common.PathElements path = new Common.PathElements(pathname);
            int n = path.Count;

            if (n == 0)
            {
                throw new Exception("invalid v10 changeset.");
            }

            var time = ConvertTimesV10(reader.GetAttribute("t"), n);
            var incarnation = ConvertTimesV10(reader.GetAttribute("i"), n);

            // Older kind names are mapped onto current template names before parsing.
            string kind = reader.GetAttribute("k");
            if (kind == "set") kind = "attribute";
            if (kind == "unset") kind = "delete";
            if (kind == "contact") kind = "directory";

            Enum.TryParse(kind, out Template template);

            Change change = null;

            for (int i = 0; i < n; i++)
            {
                var r = new ChangeRadical(i + 1 == n ? template : Template.Directory)
                                            .WithChangeTime(time[i]).WithIncarnation(incarnation[i]);

                // A segment without its own time takes the context's time, which for deeper
                // segments is the time just given to the parent segment.
                if (!r.ChangeTime.HasValue)
                {
                    r = r.WithChangeTime(wc.ChangeTime);
                }

                change = new Change(path[i], r);
                wc.Parent.AddElement(change);
                wc = new ReadContext(wc, change);
            }

            return change;
        }

        /// <summary>
        /// Aligns the ';'-separated list to the end of the path: with n = 3 and "x;y", d[0] stays
        /// null, d[1] = x and d[2] = y; with n = 2 and "p;q;r", i reaches -1 on the third entry and
        /// it throws.
        /// </summary>
        private DateTime?[] ConvertTimesV10(string slist, int n)
        {
            DateTime?[] d = new DateTime?[n];
            string[] t = slist.Split(';');
            int i = n;
            foreach (var s in t.Reverse())
            {
                if (--i < 0)
                {
                    throw new Exception("bad changeset v10 format.");
                }
                d[i] = Common.DateTimeEncoding.DecodeDetect(s);
            }
            return d;
        }

        /// <summary>
        /// Steps inside "c" and identifies the first child by namespace and local name; the closing
        /// ReadEndElement needs the reader to be at the end of "c" once the content has been
        /// consumed.
        /// </summary>
        private object ReadContent(XmlReader reader)
        {
            reader.ReadStartElement("c");
            reader.MoveToContent();

            // For example, ns "quasadex:dorleria" with name "stream" gives "quasadex:dorleria:stream", which
            // equals StreamContentKey.
            var cqn = reader.NamespaceURI + ":" + reader.LocalName;

            object argument;

            if (StreamContentKey.Equals(cqn))
            {
                argument = this.ReadStreamContent(reader);
            }
            else
            {
                argument = DORLERIA.Content.ContentFactory.Load(reader);
            }
   
            reader.MoveToContent();
            reader.ReadEndElement();

            return argument;
        }


        /// <summary>
        /// Builds a StaticStreamContent from the digest, optional size and source; a decoded digest
        /// of null is rejected, and an unparsable "size" becomes null.
        /// </summary>
        private object ReadStreamContent(XmlReader reader)
        {
            byte[] dg = DigestEncoding.Decode(reader.GetAttribute("sref"));
            if (dg == null)
            {
                throw new DORLERIA.Exceptions.XmlChangeSetSerializationException("E2135-23: DORLERIA metadata XML stream-content is missing digest field.");
            }

            string source = reader.GetAttribute("s");

            // A "tm" attribute containing "ec0" or "f" rebuilds the source as a space-separated
            // list of those flags followed by the base32 forms of "m0" and "tref" when present,
            // e.g. "ec0 f <m0>"; it may not be combined with an "s" attribute.
            var tm = reader.GetAttribute("tm");
            if (tm != null)
            {
                var tga = tm.Split(' ');
                bool exact0 = tga.Contains("ec0");
                bool force = tga.Contains("f");

                var tref = DigestEncoding.Decode(reader.GetAttribute("tref"));
                var m0 = DigestEncoding.Decode(reader.GetAttribute("m0"));

                if (exact0 | force)
                {
                    if (source != null)
                    {
                        throw new Exception("ambigous arguments to stream content.");
                    }
                    var list = new List<string>();
                    if (exact0) { list.Add("ec0"); }
                    if (force) { list.Add("f"); }
                    if (m0 != null) { list.Add(m0.ToBase32()); }
                    if (tref != null) { list.Add(tref.ToBase32()); }
                    source = list.ToSeparatorList(" ");
                }
            }

            long size;
            long? psize = long.TryParse(reader.GetAttribute("size"), out size) ? (long?)size : null;

            // Consumes the empty stream element so ReadContent can then find the end of "c".
            reader.Skip();
            IStreamContent sc = new DORLERIA.Content.Streams.StaticStreamContent(dg, psize, source, false); 
            if (_selectedrepository != null)
            {
                sc = sc.WithRepository(_selectedrepository);
            }

            return sc;
        }


        /// <summary>
        /// A null author gives null, a string is used as is, an IChangeSetAuthor gives its Name,
        /// and any other type throws.
        /// </summary>
        public static string ConvertAuthor(object argument)
		{
			switch (argument)
			{
				case null: return null;

				case string s: return s;
				case IChangeSetAuthor a: return a.Name;

				default: throw new ArgumentException
					("E2027-04: XML serializer did not support [Author] argument [" + argument + "]."); 
			}
		}

	}

}

using System;
using System.IO;
using Common;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Reflection;
using DORLERIA.Configuration;

namespace DORLERIA.Manifest
	{///<summary>XmlManifestFactory represents the DORLERIA XML manifest factory.</summary>
	/// <summary>
	/// The schema set is compiled once per process and shared by every manifest this factory reads,
	/// creates or clones.
	/// </summary>
	public class XmlManifestFactory
		{/// <summary>NamespaceURI for use with the manifest schema.</summary>
		/// <remarks>The namespace URI for the manifest schema.</remarks>
		public const string NamespaceURI = "quasadex:schema:manifest";

		///<summary>_schemaset represents the lazily compiled manifest schema set.</summary>
		private static readonly Lazy<XmlSchemaSet> _schemaset = new Lazy<XmlSchemaSet>(ValidateSchemaSet);

		///<summary>ManifestSchema represents the DORLERIA manifest schema.</summary>
		///<value>The internal XmlSchemaSet.</value>
		public static XmlSchemaSet ManifestSchema { get { return _schemaset.Value; } }
		
		///<summary>Tracing support for DORLERIA XML manifests.</summary>
		///<param name="condition">The tracing condition.</param>
		///<param name="message">The trace message.</param>
		///<param name="data">The message data.</param>
		///<remarks>This method invokes the DORLERIA manifest default tracing mechanism.</remarks>
		protected void Trace(bool condition, string message, params Object[] data)
			{if (condition) LogMessageExtensions.WithData(LogMessageExtensions.WithHeader(Log.CreateDebug(), "[{0,-30}] {1}", this, message), data).Submit();
			}

		///<summary>ManifestSchema implementation.</summary>
		///<returns>The compiled XmlSchemaSet instance.</returns>
		private static XmlSchemaSet ValidateSchemaSet()
			{XmlSchemaSet set = new XmlSchemaSet();
			// The schema is loaded from the assembly that holds DORLERIAConfiguration, so the
			// resource must be embedded there under the name given below.
			Assembly module = typeof(DORLERIAConfiguration).Assembly;
			using (Stream s = module.GetResourceStream("ManifestSchema.xsd"))
			using (XmlReader r = XmlReader.Create(s)) set.Add(null, r);
			// Compile runs once, inside the Lazy, so a schema error surfaces on first use of
			// ManifestSchema and that Lazy then keeps rethrowing it.
			set.Compile();
			return set;
			}

		#region IXmlManifestFactory Members

		///<summary>Reads a manifest from the source stream.</summary>
		///<param name="source">The source stream.</param>
		///<returns>A new XML manifest instance.</returns>
		///<remarks>The stream is assumed to be correct on entry.
		///</remarks>
		public static IPublicationManifestTemplate Read( Stream source )
			{
			// Disposing the XmlReader with default settings leaves the caller's stream open; the
			// caller still owns it.
			using (XmlReader r = XmlReader.Create(source)) return Read(r);
			}
		
		///<summary>Reads a manifest from the source XML reader instance.</summary>
		///<param name="reader">The source reader.</param>
		///<returns>A new XML manifest instance.</returns>
		public static IPublicationManifestTemplate Read(XmlReader reader)
			{XmlManifestDocument m = new XmlManifestDocument(ManifestSchema);
			// The document is loaded first and validated afterwards, so invalid input still gives
			// a manifest; it is not rejected.
			m.Load(reader);
			// A failed validation is only logged as a warning, and the manifest is returned
			// anyway; callers cannot tell from the return value that it is invalid.
			if (!m.ValidateSchema(true))
				Log.CreateWarning().WithHeader("W4436-05: XML manifest validation found issues:")
					.WithExceptionData(m.Error)
					.WithData(m.ToDebugString())
					.WithStackTrace().Submit();
			return m;
			}

		///<summary>Creates a new empty manifest with the specified kind.</summary>
		///<param name="manifestkind">The manifest root kind (e.g.: "definition", "receipt").</param>
		///<returns>A new empty bound manifest.</returns>
		///<remarks>The manifest is assumed to be a definition or receipt.</remarks>
		public static IPublicationManifestTemplate Create(string manifestkind)
			{XmlManifestDocument m = new XmlManifestDocument(ManifestSchema);
			// The kind string becomes the root element's local name in the manifest namespace, so
			// it must be a valid XML name, and it is not checked against the schema here.
			m.AppendChild(m.CreateElement(manifestkind, NamespaceURI));
			return m;
			}

		///<summary>Creates a new empty manifest with the specified kind.</summary>
		///<param name="kind">The manifest root kind.</param>
		///<returns>A new empty manifest.</returns>
		public static IPublicationManifestTemplate Create(ManifestKind kind)
			{return Create(kind.ToString());
			}

		///<summary>Clones an existing manifest.</summary>
		///<param name="argument">The argument to clone.</param>
		///<param name="propertyfilter">The optional property filter.</param>
		///<returns>A new XML manifest with the source replicated to the result.</returns>
		///<remarks>If a propertyfilter is specified, only the properties with names that participated
		///the filter are replicated for the result.</remarks>
		public static IPublicationManifestTemplate Clone(IPublicationManifest argument, Func<string,bool> propertyfilter = null)
			{XmlManifestDocument src = (XmlManifestDocument) argument;
			// With no filter, every top-level child of the root is copied.
			propertyfilter??=e=>true;
			XmlManifestDocument dst = new XmlManifestDocument(ManifestSchema);
			XmlElement srcroot = src.DocumentElement;
			// A shallow import copies the root element and its attributes but not its children, so
			// the filter below decides which children come across.
			XmlElement dstroot = (XmlElement) dst.ImportNode(srcroot, false);
			dst.AppendChild(dstroot);
			// Only element children are tested and copied; text, comments and processing
			// instructions directly under the root are dropped. Each copied element keeps its
			// whole subtree.
			foreach (XmlElement n in srcroot.ChildNodes.OfType<XmlElement>())
				if (propertyfilter(n.LocalName))
					dstroot.AppendChild(dst.ImportNode(n, true));
			return dst;
			}
		#endregion
		}
	}

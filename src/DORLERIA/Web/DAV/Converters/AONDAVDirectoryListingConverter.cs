/*
 * Renders a directory listing as HTML by running an XSLT over the XML serialization of a
 * ChangeSet. Convert passes three stylesheet parameters: the requested path as a base URI, a
 * header DOM of breadcrumb segments, and the configured resource path. It writes indented output
 * without an XML declaration to the destination stream. The stylesheet normally comes from an
 * embedded resource, compiled once and cached. When the host project directory trace flag is
 * enabled, it is loaded from the project source path on every call instead.
 */
using System;
using System.Linq;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Xsl;
using System.IO;
using System.Reflection;

using DORLERIA.Configuration;
using DORLERIA.Changes;
using DORLERIA.Web.DAV.Abstract;
using DORLERIA.Diagnostics;

using Common;
using Common.Xml;
using DORLERIA.Repositories;

namespace DORLERIA.Web.DAV.Converters
{
    // M4322-03 (AONDAVDirectoryListingConverter.cs)
    // database answer, locally transformed into HTML.
    // a listing is XSLT-transformed from an XML document into HTML (the contents of which being the subject of the
    // interchange). The transforming XSLT is provided within a resource file.
    //
    #region class AONDAVDirectoryListingConverter : AONDAVBase
    // common directory listing transfer
    //
    internal class AONDAVDirectoryListingConverter
        : AONDAVBase
    {
        // M9741-02
        #region Static
        private const string XsltFileName= "AONDAVDirectoryListing.xslt";
        private const string XsltFileProjectPath= @"Source/DORLERIA/Web/DAV/Resources/AONDAVDirectoryListing.xslt";

        public static XslCompiledTransform Transform
        {
            get
            {
                // Lazy compiles the embedded stylesheet on first access and shares it after that.
                // A failed load is cached by Lazy and rethrown on every later access.
                return _transform.Value;
            }
        }
        #endregion

        // M4322-07
        protected bool UseProject
        {
            get
            {
                // A trace switch serves as the toggle, so enabling trace for that flag type makes
                // each Convert reload the XSLT from the file.
                return ClassTrace.IsTraceEnabled(typeof(DORLERIAHostProjectDirectoryEnableFlag));
            }
        }

        public AONDAVDirectoryListingConverter()
        { }

        // M4322-09: transform into listing
        public void Convert(
            string[] path,
            ChangeSet cs,
            Stream destination)
        {
            string searcher;
            XmlDocument? header;

            XsltArgumentList args;

            // The base URI always starts and ends with a slash; an empty path gives just "/" and
            // not "//".
            if (path.Length == 0)
                searcher= "/";
            else
                searcher= "/"+path.ToPath()+"/" ;

            header= PopulateHeader(path);

            args= new XsltArgumentList();
            //<!-- URI of the requested top resource, absolute URI path with leading and trailing slash -->
            args.AddParam("BaseURI","", searcher);

            //<!-- DOM of resource and path segments, to linked -->
            args.AddParam("Segments", "", header.DocumentElement);

            //< !--where our resources are, probably should be defined in localconfig.xml-- >
            args.AddParam("Resources", "", DORLERIAConfiguration.BasicUIVirtualPath);

            var transformer= (UseProject) ? GetDirectoryListingTransformFromProject() : Transform;

            using var serial= cs.ToStream();
            using var reader= XmlReader.Create(serial);

            var writersettings= new XmlWriterSettings();
            writersettings.Indent= true;
            writersettings.OmitXmlDeclaration= true;

            // The writer is disposed at the end of the method, which flushes it. CloseOutput keeps
            // its default of false, so the caller's destination stream stays open.
            using var writer= XmlWriter.Create(destination, writersettings);

            transformer.Transform(reader,args,writer);
        }

        private XmlDocument PopulateHeader(string[] path)
        {
            XmlDocument   rc;
            XmlElement? root;
            XmlElement? segment;

            rc= new XmlDocument();
            rc.AppendChild(root= rc.CreateElement("header", "dorleria:4322"));
            segment= rc.CreateElement("segment", "dorleria:4322");
            segment.SetAttribute("href","/");
            // The first segment always links to the root and shows "$".
            segment.InnerText= "$";
            root.AppendChild(segment);
            // Segment i links to the first i path parts and shows part i. For the path [a, b], the
            // header holds $, a and b, each linking to its own prefix.
            for (int i= 1; i <= path.Length; i++)
            {
                segment= rc.CreateElement("segment", "dorleria:4322");
                segment.SetAttribute("href", "/"+path.Take(i).ToPath());
                segment.InnerText= path[i-1];
                root.AppendChild(segment);
            }

            return rc;
        }

        private XslCompiledTransform GetDirectoryListingTransformFromProject()
        {
            XmlReader reader;
            XslCompiledTransform rc;
            string name;

            rc= new XslCompiledTransform();

            // This is a relative path, so it is resolved against the process working directory.
            name= XsltFileProjectPath;

            using (reader= XmlReader.Create(name))
            {
                Log.CreateWarning()
                    .WithHeader("["+"AONDAVChangeSetConverter4329".PadRight(30)+"] M4322-07: loading XSLT "+name.Quote()+"...")
                    .Submit();
                // A new transform is compiled on every call and is not cached.
                rc.Load(reader);
            }

            return rc;
        }

        // M9741-37: load transform
        private static XslCompiledTransform GetDirectoryListingTransform()
        {
            Assembly assembly;
            Stream stream;
            XmlReader reader;
            XslCompiledTransform rc;

            // The resource is looked up in the assembly that contains AONDAVChangeSetConverter.
            assembly= typeof(AONDAVChangeSetConverter).Assembly;

            rc= new XslCompiledTransform();
            using (stream= assembly.GetResourceStream(XsltFileName))
            using (reader= XmlReader.Create(stream))
                rc.Load(reader);

            return rc;
        }

        // M9741-38: transform
        private static readonly Lazy<XslCompiledTransform> _transform
            = new Lazy<XslCompiledTransform>(GetDirectoryListingTransform);
    }

    #endregion
}

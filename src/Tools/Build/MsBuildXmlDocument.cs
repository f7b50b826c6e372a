/*
 * An XmlDocument with external resolution turned off and a lazily built namespace manager that
 * maps prefix "z" to the MSBuild namespace for XPath queries.
 */
using System;
using System.Xml;

namespace Tools.Build
{
	public class MsBuildXmlDocument : XmlDocument
	{
		private readonly Lazy<XmlNamespaceManager> _nsmgr;

		public XmlNamespaceManager NSMGR
		{
			get { return _nsmgr.Value; }
		}

		public MsBuildXmlDocument()
		{
			XmlResolver = null;
			_nsmgr = new Lazy<XmlNamespaceManager>(ValidateNamespaceManager);
		}

		private XmlNamespaceManager ValidateNamespaceManager()
		{
			XmlNamespaceManager result = new XmlNamespaceManager(this.NameTable);
			result.AddNamespace("z", MsBuildProjectLoader.MsBuildNamespaceURI);
			return result;
		}
	}
}

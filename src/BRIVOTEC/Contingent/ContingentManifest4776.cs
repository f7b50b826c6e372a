using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace BRIVOTEC.Contingent
{
    /// <summary>
    /// Summary description for ContingentManifest4776.
    /// </summary>
    public class ContingentManifest4776 : XmlDocument, IContingentManifest
    {
        /// <summary>
        /// Every "u:" XPath in this class resolves to this URI, so manifest elements must be in
        /// this namespace or they are treated as absent.
        /// </summary>
        public const string ApplicationNamespaceURI = "urn:bralera.example:contingent:4776";

        /// <summary>
        /// Each value is read and checked on first property access, not during Load. A missing or
        /// malformed value therefore surfaces where the property is read.
        /// </summary>
        private Lazy<string> _contingentname;
        private Lazy<int> _minimumredundancy;
        private Lazy<int> _maximumredundancy;
        private Lazy<ContingentSimulatorConfiguration> _simcon;
        private Lazy<string[]> _endpoints;

        #region manifest-persistent-data
        /// <summary>
        /// Gets the contingent name.
        /// </summary>
        /// <value>
        /// The contingent name.
        /// </value>
        public string ContingentName
        {
            get
            {
                return _contingentname.Value;
            }
        }

        /// <summary>
        /// Display name in user interfaces.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // This value is not cached and is read from the document on every call.
                return ReadString("u:DisplayName", true);
            }
        }

        /// <summary>
        /// Gets the initial endpoint list.
        /// </summary>
        /// <value>
        /// The end points.
        /// </value>
        public IEnumerable<string> EndPoints
        {
            get
            {
                return _endpoints.Value;
            }
        }

        /// <summary>
        /// Gets the maximum redundancy.
        /// </summary>
        /// <value>
        /// The maximum redundancy.
        /// </value>
        public int MaximumRedundancy
        {
            get
            {
                return _maximumredundancy.Value;
            }
        }

        /// <summary>
        /// Gets the minimum redundancy.
        /// </summary>
        /// <value>
        /// The minimum redundancy.
        /// </value>
        public int MinimumRedundancy
        {
            get
            {
                return _minimumredundancy.Value;
            }
        }

        /// <summary>
        /// Gets the namespace manager.
        /// </summary>
        /// <value>
        /// The namespace manager.
        /// </value>
        protected XmlNamespaceManager NM
        {
            get;
        }

        /// <summary>
        /// Gets the simulator configuration.
        /// </summary>
        /// <value>
        /// The simulator configuration.
        /// </value>
        public ContingentSimulatorConfiguration SimulatorConfiguration
        {
            get
            {
                return _simcon.Value;
            }
        }
        #endregion
        /// <summary>
        /// Initializes a new instance of the <see cref="ContingentManifest4776"/> class.
        /// </summary>
        public ContingentManifest4776()
        {
            // establish default namespace manager
            NM = new XmlNamespaceManager(NameTable);
            // XPath 1.0 has no default namespace, so namespaced elements can only be matched
            // through a prefix. That is why every query here uses "u".
            NM.AddNamespace("u", ApplicationNamespaceURI);

            // This runs before Load, while the document is still empty. Reading a property before
            // Load fails on the null DocumentElement, and Lazy<T> keeps rethrowing that cached
            // exception afterwards.
            Invalidate();
        }

        /// <summary>
        /// Invalidates this instance.
        /// </summary>
        private void Invalidate()
        {
            // schedule validations
            _contingentname = new Lazy<string>(ValidateContingentName);
            _minimumredundancy = new Lazy<int>(ValidateMinimumRedundancy);
            _maximumredundancy = new Lazy<int>(ValidateMaximumRedundancy);
            // ToArray runs the deferred query once, so the cached array is returned on later reads
            // instead of re-querying the XML.
            _endpoints = new Lazy<string[]>(() => ValidateEndPoints().ToArray());
            _simcon = new Lazy<ContingentSimulatorConfiguration>(ValidateSimCon);
        }

        /// <summary>
        /// Validates the sim con.
        /// </summary>
        /// <returns></returns>
        private ContingentSimulatorConfiguration ValidateSimCon()
        {
            ContingentSimulatorConfiguration retval = null;
            // When the element is absent the result is null, and SimulatorConfiguration is null
            // too.
            var c = DocumentElement.SelectSingleNode("u:SimulatorConfiguration", NM) as XmlElement;
            if (c != null)
            {
                retval = new ContingentSimulatorConfiguration();
                retval.Arguments = ReadString(c, "@Arguments", true);
                retval.Executable = ReadString(c, "@Executable", true);
                retval.RuntimeTypeReference = ReadString(c, "@RuntimeTypeReference", true);
                retval.WorkingDirectory = ReadString(c, "@WorkingDirectory", true);
                retval.Parameters = new System.Collections.Specialized.NameValueCollection();
                // Each child element becomes a parameter keyed by its local name. A repeated name
                // keeps the last value, because the indexer setter replaces it.
                foreach (var p in c.ChildNodes.OfType<XmlElement>())
                {
                    retval.Parameters[p.LocalName] = p.InnerText?.Trim();
                }
            }
            return retval;
        }

        /// <summary>
        /// Validates the minimum redundancy.
        /// </summary>
        /// <returns></returns>
        private int ValidateMinimumRedundancy()
        {
            // Defaults to 2 when the attribute is absent. A present but non-integer value throws
            // E4776-12.
            return ReadInt32("u:Redundancy/@Minimum", true, 2);
        }

        /// <summary>
        /// Validates the maximum redundancy.
        /// </summary>
        /// <returns></returns>
        private int ValidateMaximumRedundancy()
        {
            // Defaults to 5 when absent. Its relation to the minimum is not checked here.
            return ReadInt32("u:Redundancy/@Maximum", true, 5);
        }

        /// <summary>
        /// Validates the name of the contingent.
        /// </summary>
        /// <returns></returns>
        private string ValidateContingentName()
        {
            // ContingentName is required, so the first read throws E4776-11 when the element is
            // missing.
            return ReadString("u:ContingentName", false);
        }

        /// <summary>
        /// Validates the end points.
        /// </summary>
        /// <returns></returns>
        private IEnumerable<string> ValidateEndPoints()
        {
            // Empty EndPoint elements are skipped. Whitespace-only text passes the filter and
            // comes out as an empty string after Trim.
            return
                from node in DocumentElement.SelectNodes("u:EndPoint", NM).OfType<XmlElement>()
                select node.InnerText into s
                where !string.IsNullOrEmpty(s)
                select s.Trim();
        }

        #region support-methods
        /// <summary>
        /// Reads the string.
        /// </summary>
        /// <param name="xpath">The xpath.</param>
        /// <param name="optional">if set to <c>true</c> [optional].</param>
        /// <returns></returns>
        private string ReadString(string xpath, bool optional = false)
        {
            return ReadString(DocumentElement, xpath, optional);
        }

        /// <summary>
        /// Reads the string.
        /// </summary>
        /// <param name="c">The context element.</param>
        /// <param name="xpath">The xpath.</param>
        /// <param name="optional">if set to <c>true</c> [optional].</param>
        /// <returns></returns>
        private string ReadString(XmlElement c, string xpath, bool optional = false)
        {
            string retval = null;
            // The XPath is relative to c, not to the document root.
            var node = c.SelectSingleNode(xpath, NM);
            if (node != null)
            {
                // An element gives its InnerText, which joins all descendant text. An attribute
                // gives its value. Other node kinds, such as text(), throw NotSupportedException.
                if (node is XmlElement e)
                {
                    retval = e.InnerText;
                }
                else if (node is XmlAttribute a)
                {
                    retval = a.Value;
                }
                else
                {
                    throw new NotSupportedException();
                }
            }
            // Only a missing node counts as not found. An empty element returns "" and satisfies a
            // required read.
            if (retval == null && !optional)
            {
                throw new System.ArgumentException("E4776-11: XML content " + xpath.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not found.");
            }
            return retval;
        }

        /// <summary>
        /// Reads the int32.
        /// </summary>
        /// <param name="xpath">The xpath.</param>
        /// <param name="optional">if set to <c>true</c> [optional].</param>
        /// <param name="defaultvalue">The specified default value to return if the content was optional and not found.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException">E4776-12: XML content integer expected.</exception>
        private int ReadInt32(string xpath, bool optional = false, int defaultvalue = 0)
        {
            // The default applies only when the node is missing and optional is true.
            int retval = defaultvalue;
            string s = ReadString(xpath, optional);
            if (s != null)
            {
                // A value that is present but not an integer throws even when it is optional.
                if (!int.TryParse(s, out retval))
                {
                    throw new ArgumentException("E4776-12: XML content integer expected.");
                }
            }
            return retval;
        }

        #endregion
    }
}

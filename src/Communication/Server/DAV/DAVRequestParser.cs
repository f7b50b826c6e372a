/*
 * Turns an HTTP request into DAVRequestParameters. The body is loaded as XML only for PROPFIND,
 * PROPPATCH and LOCK requests whose length is positive and below MaximumRequestLength. Its root
 * element then picks one of three parsers, which fill LockInfo, PropertyPatch or PropertyFind.
 * Headers are parsed afterwards in a fixed order: Depth comes first, because its value is copied
 * into PropertyFind, followed by If-None-Match, Timeout and Lock-Token. A bad Depth or Timeout
 * header throws, while an unknown body element only raises a warning and leaves those sections
 * null.
 */
namespace Communication.Server.DAV
{
    using System;
    using System.Xml;
    using System.Linq;
    using System.Web;

    using Common;
    using Communication.Interfaces.DAV;
    using Communication.Server.DAV.Abstract;
    using Communication.Server.DAV.Data;

    public class DAVRequestParser : DAVObjectBase
    {
        /// <summary>
        /// Every parser instance shares this value. The comparison is strict, so with 65536 the
        /// largest body accepted is 65535 bytes.
        /// </summary>
        public static int MaximumRequestLength = 65536;

        public DAVRequestParser()
        {
        }

        public DAVRequestParameters Parse(HttpRequestBase request)
        {
            DAVRequestParameters parameters;

            // Any other method, or a zero length, yields parameters with no Document, so HasBody
            // is false.
            if (0 < request.ContentLength && IsStructuredMethod(request.HttpMethod))
            {
                Check(request.ContentLength < MaximumRequestLength, "E4327-15: request length exceeded.");

                // The reader is disposed once the whole document has been loaded into memory.
                using (var reader = XmlReader.Create(request.InputStream))
                {
                    parameters = Parse(reader);
                }
            }
            else
            {
                parameters = new DAVRequestParameters();
            }

            parameters.Depth = ParseDepthHeader(request);

            var depthprop = parameters.PropertyFind;
            // A propfind body takes the header's depth, unless that is infinity.
            var depthneeded = depthprop != null && parameters.Depth < int.MaxValue;
            if (depthneeded)
            {
                depthprop.Depth = parameters.Depth;
            }

            // A missing header gives an empty array, not null.
            parameters.IfNoneMatch = ParseETagList(request, "If-None-Match");
            parameters.Timeout = ParseTimeout(request, "Timeout");
            parameters.LockToken = ParseLockToken(request, "Lock-Token");
            return parameters;
        }

        /// <summary>
        /// XmlDocument.Load reads the entire body and throws on malformed XML. The document is
        /// stored on Document before the root is inspected, so it is kept even when no section is
        /// recognized.
        /// </summary>
        public DAVRequestParameters Parse(XmlReader reader)
        {
            var parameters = new DAVRequestParameters();

            var document = parameters.Document = new DAVXmlDocument();
            document.Load(reader);
            var root = document.DocumentElement;

            Check(root != null, "E4327-16: missing root element.");

            // The comparison is exact and case-sensitive, so the root must be in the "DAV:"
            // namespace.
            if ("DAV:" == root.NamespaceURI)
            {
                switch (root.LocalName)
                {
                    case "lockinfo":
                        parameters.LockInfo = ParseLockInfo(root, document.NM);
                        break;

                    case "propertyupdate":
                        parameters.PropertyPatch = ParsePropertyUpdate(root, document.NM);
                        break;

                    case "propfind":
                        parameters.PropertyFind = ParsePropertyFind(root, document.NM);
                        break;

                    default:
                        Warning(true, "W4327-18: request element " + root.LocalName.Quote() + " was not supported.");
                        break;
                }
            }
            else
            {
                Warning(true, "W4327-17: request namespace " + document.NamespaceURI.Quote() + " was not supported.");
            }

            return parameters;
        }

        /// <summary>
        /// A missing or whitespace-only value gives null. Trim strips every leading and trailing
        /// space, tab and angle bracket, so "&lt;abc&gt;" becomes "abc".
        /// </summary>
        private string ParseLockToken(HttpRequestBase request, string name)
        {
            string parameter = null;

            var value = request.Headers[name];
            if (value != null && !string.IsNullOrWhiteSpace(value))
            {
                parameter = value.Trim(' ', '\t', '<', '>');
            }

            return parameter;
        }

        private TimeSpan? ParseTimeout(HttpRequestBase request, string name)
        {
            TimeSpan? parameter = null;

            var value = request.Headers[name];
            if (value != null)
            {
                // Entries are separated by commas and matched without regard to case. The first
                // usable "Second-n" entry is taken. "Infinite" entries and seconds outside 0 to
                // 2^32-1 are skipped, and any other form throws. With no usable entry the
                // timeout stays null.
                value = value.ToLower();

                long ticks;

                // An empty entry, such as the one after a trailing comma, counts as another form
                // and throws, unless a usable entry came before it.
                foreach (var entry in value.Split(','))
                {
                    var item = entry.Trim();
                    // Substring(7) drops the seven characters of "second-". A number that fails to
                    // parse, such as "second-abc", is skipped like an out-of-range one rather than
                    // throwing.
                    if (item.StartsWith("second-"))
                    {
                        // The seconds are parsed as long and kept only from 0 to 2^32-1, the
                        // protocol's range, so multiplying into ticks cannot overflow: 3600 gives
                        // 36,000,000,000 ticks, which is one hour.
                        if (long.TryParse(item.Substring(7), out ticks)
                            && ticks <= uint.MaxValue
                            && ticks >= 0)
                        {
                            ticks *= TimeSpan.TicksPerSecond;
                            parameter = new TimeSpan(ticks);
                            break;
                        }
                    }
                    else if (item != "infinite")
                    {
                        throw new NotSupportedException("E4330-08: @ParseTimeout format " + value.Quote() + " not supported.");
                    }
                }
            }

            return parameter;
        }

        /// <summary>
        /// Empty pieces are dropped before trimming, so a piece made only of spaces still ends up
        /// as an empty string. The header "a", "b" gives a and b without their quotes.
        /// </summary>
        private string[] ParseETagList(HttpRequestBase request, string name)
        {
            string[] parameter;

            var value = request.Headers[name];
            if (value != null)
            {
                parameter = value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(e => ParseQuotedString(e)).ToArray();
            }
            else
            {
                parameter = new string[] { };
            }

            return parameter;
        }

        /// <summary>
        /// Only characters at the ends are removed, so any quotes inside a value stay.
        /// </summary>
        private string ParseQuotedString(string argument)
        {
            return argument.Trim(' ', '"', '\t');
        }

        /// <summary>
        /// A missing lockscope, locktype or owner element leaves the DAVLockSpec default untouched.
        /// Only the first DAV-namespace child of each wrapper is read, and its local name must
        /// match an enum member exactly, because this Enum.TryParse overload is case-sensitive. A
        /// name that matches nothing only raises a warning.
        /// </summary>
        private DAVLockSpec ParseLockInfo(XmlElement root, XmlNamespaceManager nm)
        {
            var parameter = new DAVLockSpec();

            var scopeelement = root.SelectSingleNode("D:lockscope/D:*[1]", nm) as XmlElement;
            if (scopeelement != null)
            {
                if (Enum.TryParse(scopeelement.LocalName, out DAVLockScope scope))
                {
                    parameter.Scope = scope;
                }
                else
                {
                    Warning(true, "W4327-19: lockscope specification " + scopeelement.LocalName.Quote() + " was not accepted.");
                }
            }

            var typeelement = root.SelectSingleNode("D:locktype/D:*[1]", nm) as XmlElement;
            if (typeelement != null)
            {
                if (Enum.TryParse(typeelement.LocalName, out DAVLockType type))
                {
                    parameter.LockType = type;
                }
                else
                {
                    Warning(true, "W4327-20: locktype specification " + typeelement.LocalName.Quote() + " was not accepted.");
                }
            }

            // Only an href inside owner is read; an owner given as plain text leaves Owner unset.
            var owner = root.SelectSingleNode("D:owner/D:href", nm) as XmlElement;
            if (owner != null)
            {
                parameter.Owner = owner.InnerText?.Trim();
            }

            return parameter;
        }

        /// <summary>
        /// Keeps only the local name and namespace of each child of set/prop and remove/prop, not
        /// its value. Sets and removes go into separate lists, each in document order, so the way
        /// they are interleaved in the body is lost.
        /// </summary>
        private DAVPropPatchParameters ParsePropertyUpdate(XmlElement root, XmlNamespaceManager nm)
        {
            var parameters = new DAVPropPatchParameters();

            foreach (var propset in root.SelectNodes("D:set/D:prop/*", nm).OfType<XmlElement>())
            {
                parameters.Set.Add(new DAVPropSet(propset.LocalName, propset.NamespaceURI));
            }

            foreach (var proprem in root.SelectNodes("D:remove/D:prop/*", nm).OfType<XmlElement>())
            {
                parameters.Remove.Add(new DAVPropRemove(proprem.LocalName, proprem.NamespaceURI));
            }

            return parameters;
        }

        /// <summary>
        /// Every D:prop element contributes its children, in order. Because allprop only raises a
        /// flag, listed properties and AllProperties can both be present. A body with neither
        /// leaves the list empty and the flag false.
        /// </summary>
        private DAVPropFindParameters ParsePropertyFind(XmlElement root, XmlNamespaceManager nm)
        {
            var parameters = new DAVPropFindParameters();

            foreach (var prop in root.SelectNodes("D:prop", nm).OfType<XmlElement>())
            {
                foreach (XmlElement query in prop.ChildNodes)
                {
                    parameters.AddProperty(query.LocalName, query.NamespaceURI);
                }
            }

            if (root.SelectSingleNode("D:allprop", nm) != null)
            {
                parameters.AllProperties = true;
            }

            return parameters;
        }

        /// <summary>
        /// The value is trimmed and compared in lower case. int.MaxValue stands for infinity, which
        /// is the value Parse tests before copying the depth into PropertyFind. A missing header
        /// gives 0, and any other text, such as "2", throws ArgumentException.
        /// </summary>
        private int ParseDepthHeader(HttpRequestBase request)
        {
            int value;

            var depth = request.Headers["Depth"];
            if (depth != null)
            {
                switch (depth.Trim().ToLower())
                {
                    case "0":
                        value = 0;
                        break;

                    case "1":
                        value = 1;
                        break;

                    case "infinity":
                        value = int.MaxValue;
                        break;

                    default:
                        throw new ArgumentException("E4329-24: depth header was not accepted.");
                }
            }
            else
            {
                value = 0;
            }

            return value;
        }

        /// <summary>
        /// The method is compared in upper case, so "propfind" also counts. These three are the
        /// only methods whose body gets parsed.
        /// </summary>
        private bool IsStructuredMethod(string argument)
        {
            bool message;

            switch (argument.ToUpper())
            {
                case "PROPFIND":
                case "PROPPATCH":
                case "LOCK":
                    message = true;
                    break;
                default:
                    message = false;
                    break;
            }
            return message;
        }
    }
}

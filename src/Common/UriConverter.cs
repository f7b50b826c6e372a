using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;

namespace Common {
    /// <summary>
    /// Provides both translation of hostnames from/to Uri's, construction of partial Uri's, and other utility methods.
    /// </summary>
    public static class UriConverter {
        /// <summary>
        /// Re-constructs a <see cref="Uri"/> from the specified <see cref="Uri"/>, <paramref name="path"/>, and query string <paramref name="qs"/>.
        /// </summary>
        /// <param name="url">The url that provides the protocol &amp; hostname elements.</param>
        /// <param name="path">The additional path-elements to include.</param>
        /// <param name="qs">The query string arguments to include.</param>
        /// <returns>The re-constructed <see cref="Uri"/>.</returns>
        public static string ConstructHostUri(this Uri url, IEnumerable<string> path = null, IDictionary<string, string> qs = null) {
            string urlbase;
            var portqual = string.Empty;

            path = path ?? new string[] { };

            // Only http and https are accepted. The port suffix appears only when it differs from
            // that scheme's default, e.g. https on 8443 gives ":8443" and https on 443 gives
            // nothing.
            switch (url.Scheme) {
                case "https" :
                        if (443 != url.Port) portqual = ":" + url.Port.ToString();
                        break;
                case "http" :
                        if (80 != url.Port) portqual = ":" + url.Port.ToString();
                        break;
                default :
                        throw new NotSupportedException($"url protocol {url.Scheme.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} is not supported.");
            }

            // The path, query and fragment of url are discarded; only the scheme, host and port
            // carry over. A "/" always follows the authority, even with no path elements.
            urlbase = url.Scheme + "://" + url.Host + portqual + "/" + path.ToPath();

            // An empty dictionary adds no trailing "?". The dictionary binds to the key/value-pair
            // overload of EncodeQueryString.
            if ((qs != null) && qs.Any()) {
                urlbase = urlbase + "?" + EncodeQueryString(qs);
            }

            return urlbase;
        }

        /// <summary>
        /// Translates the hostname of the <see cref="Uri"/> while retaining protocol, port, path, and qs.
        /// </summary>
        /// <param name="url">A url to serve as the template.</param>
        /// <param name="ip">An <see cref="IPAddress"/> providing the new hostname.</param>
        /// <returns>The new <see cref="Uri"/>.</returns>
        public static Uri TranslateUriHost(this Uri url, IPAddress ip) {
            var hostname = (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) ? "[" + ip.ToString() + "]" : ip.ToString();

            // IsDefaultPort is false only for an explicit non-default port, so a default port is
            // not written into the new authority.
            if (!url.IsDefaultPort) {
                hostname += ":" + url.Port.ToString();
            }

            // PathAndQuery keeps the path and query but not the fragment or user info.
            return new Uri(url.Scheme + "://" + hostname + url.PathAndQuery);
        }

        /// <summary>
        /// Translates the hostname of the <see cref="Uri"/> while retaining protocol, port, path, and qs.
        /// </summary>
        /// <param name="url">A url to serve as the template.</param>
        /// <param name="hostname">A new hostname, optionally with a port specification.</param>
        /// <returns>The new <see cref="Uri"/>.</returns>
        public static Uri TranslateUriHost(this Uri url, string hostname) {
            // A hostname that already contains ':' is taken to carry its own port, so the
            // template's port is not appended to it.
            if (!url.IsDefaultPort && !hostname.Contains(':')) {
                hostname += ":" + url.Port.ToString();
            }

            return new Uri(url.Scheme + "://" + hostname + url.PathAndQuery);
        }

        /// <summary>
        /// Given a <see cref="Uri"/>, return only the major elements: scheme, host, and path, suitable for display.
        /// </summary>
        /// <param name="url">The <see cref="Uri"/> to abbreviate.</param>
        /// <returns>A display <see cref="Uri"/>.</returns>
        public static string GetDisplayUrl(this Uri url) {
            // Query, fragment and user info are left out. Port yields the port only when it is not
            // the scheme default. Unescaped decodes percent-escapes for display.
            return url.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.Unescaped);
        }

        /// <summary>
        /// Given a string that contains a valid <see cref="Uri"/>, return only the major elements: scheme, host, and path, suitable for display.
        /// </summary>
        /// <param name="url">The string to convert.</param>
        /// <returns>A string containg only the display elements, or some safeties if no valid url was given.</returns>
        public static string GetDisplayUrl(string url) {
            // Null passes through as null, while unparsable text yields a fixed marker string
            // instead of throwing.
            if (null == url) return null;

            if (Uri.TryCreate(url, UriKind.Absolute, out var u)) {
                return GetDisplayUrl(u);
            }

            return "(E4878-07: Bad URL)";
        }

        /// <summary>
        /// Given a <see cref="NameValueCollection"/>, construct an encoded &amp; formatted query string.
        /// </summary>
        /// <param name="qs">The collection provide the arguments.</param>
        /// <returns>The encoded query string.</returns>
        public static string EncodeQueryString(this NameValueCollection qs) {
            // OfType drops the null key a NameValueCollection may hold. A key with several values
            // gets them comma-joined by the indexer into one escaped value.
            return qs.Keys.OfType<string>().Select(e => Uri.EscapeDataString(e) + "=" + Uri.EscapeDataString(qs[e])).ToSeparatorList("&");
        }

        /// <summary>
        /// Given a sequence of key/values, construct an encoded &amp; formatted query string.
        /// </summary>
        /// <param name="qs">The sequence providing the arguments.</param>
        /// <returns>The encoded query string.</returns>
        public static string EncodeQueryString(this IEnumerable<KeyValuePair<string, string>> qs) {
            // Pairs are written in enumeration order; repeated keys become repeated parameters.
            return qs.Select(e => Uri.EscapeDataString(e.Key) + "=" + Uri.EscapeDataString(e.Value)).ToSeparatorList("&");
        }

        /// <summary>
        /// Parse the given string into the arguments of a URI. The string must be as it appeared in a URI.
        /// </summary>
        /// <param name="argument">The query string to parse.</param>
        /// <returns>A <see cref="NameValueCollection"/> containing the parsed arguments.</returns>
        public static NameValueCollection DecodeQueryString(string argument) {
            var r = new NameValueCollection();

            // Null, empty or whitespace input yields an empty collection.
            if (!string.IsNullOrWhiteSpace(argument)) {
                // All leading '?' are removed, so "??a=1" parses the same as "a=1".
                argument = argument.TrimStart('?');
                var tokens = argument.Split('&');

                foreach (var t in tokens) {
                    // A limit of 2 keeps any '=' inside the value, e.g. "t=a=b" gives key "t" and
                    // value "a=b".
                    var kvp = t.Split(new char[] { '=' }, 2);
                    var k = kvp.First();

                    k = Uri.UnescapeDataString(k);
                    // Tokens without '=' or with an empty key are dropped, so "flag&=x" adds
                    // nothing. Repeated keys accumulate through Add. '+' is not turned into a
                    // space, because only percent-escapes are decoded.
                    if ((1 < kvp.Length) && (0 < k.Length)) {
                        var v = (1 < kvp.Length) ? kvp[1] : string.Empty;

                        // Trimming happens after unescaping, so "%20x%20" becomes "x".
                        v = Uri.UnescapeDataString(v).Trim();
                        r.Add(k, v);
                    }
                }
            }

            return r;
        }

        /// <summary>
        /// Adds the query string parameter, named using an enum, to the specified URI.
        /// </summary>
        /// <typeparam name="T">Any enum type.</typeparam>
        /// <param name="url">An URL that may already contain a query.</param>
        /// <param name="name">The name of the parameter.</param>
        /// <param name="value">The value for the parameter.</param>
        /// <returns>The updated URI containing both the original query by now with the new parameter.</returns>
        public static Uri AddQueryParameter<T>(this Uri url, T name, string value) where T : struct, IConvertible {
            return AddQueryParameter(url, name.ToString(), value);
        }

        /// <summary>
        /// Adds the query string parameter to the specified URI.
        /// </summary>
        /// <param name="url">An URL that may already contain a query.</param>
        /// <param name="name">The name of the parameter.</param>
        /// <param name="value">The value for the parameter.</param>
        /// <returns>The updated URI containing both the original query by now with the new parameter.</returns>
        public static Uri AddQueryParameter(this Uri url, string name, string value) {
            var updatedurl = url.ToString();
            var fragmentat = updatedurl.IndexOf('#');
            var fragment = (fragmentat < 0) ? string.Empty : updatedurl.Substring(fragmentat);
            if (fragmentat >= 0) updatedurl = updatedurl.Substring(0, fragmentat);

            // Starts the query with '?' when there is none yet; otherwise the parameter is
            // appended after the existing ones with '&'.
            updatedurl += string.IsNullOrEmpty(url.Query) ? "?" : "&";
            // A null value is written as an empty one, e.g. "name=".
            updatedurl += Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value ?? string.Empty);

            return new Uri(updatedurl + fragment);
        }

        /// <summary>
        /// Append the given query parameters to the provided <paramref name="uri"/>.
        /// </summary>
        /// <param name="uri">The base <see cref="Uri"/>.</param>
        /// <param name="c">A <see cref="NameValueCollection"/> of key-values to append.</param>
        /// <returns></returns>
        public static Uri AddQueryParameters(this Uri uri, NameValueCollection c) {
            // Builds a new Uri for each key. A key with several values is added once, with its
            // values comma-joined by the indexer.
            foreach (string k in c.Keys) {
                uri = AddQueryParameter(uri, k, c[k]);
            }

            return uri;
        }

        /// <summary>
        /// Encodes the specified byte sequence as a url-safe base64 string.
        /// </summary>
        /// <param name="argument">The bytes to encode.</param>
        /// <returns>The encoded string.</returns>
        public static string Base64Encode(byte[] argument) {
            // Padding is removed and '+' and '/' are replaced, e.g. "+/8=" becomes "-_8".
            return Convert.ToBase64String(argument).Replace("+", "-").Replace("/", "_").TrimEnd('=');
        }

        /// <summary>
        /// Decodes the provided base64 string into a byte sequence.
        /// </summary>
        /// <param name="argument">The string to decode.</param>
        /// <returns>The decoded byte sequence.</returns>
        public static byte[] Base64Decode(string argument) {
            var b64 = argument.Replace("-", "+").Replace("_", "/");
            // Restores the padding removed on encoding: a remainder of 2 needs "==", 3 needs "=",
            // and 0 needs none, e.g. "-_8" becomes "+/8=". A remainder of 1 is never produced by
            // encoding, and FromBase64String rejects it with a FormatException.
            switch (b64.Length % 4) {
                case 2 : b64 += "=="; break;
                case 3 : b64 += "="; break;
            } 

            return Convert.FromBase64String(b64);
        }

        /// <summary>
        /// Constructs an escaped URL String by combining a horizontal (root) base with a path element.
        /// </summary>
        /// <param name="baseURI">The base-URI that forms the first path elements</param>
        /// <param name="relativepath">A relative path element.</param>
        /// <returns></returns>
        public static string Combine(string baseURI, string relativepath) {
            // OfType drops a null relativepath, so only the base is combined.
            return Combine(baseURI, new string[] { relativepath }.OfType<string>());
        }

        /// <summary>
        /// Constructs an escaped URL String by combining a horizontal (root) base with a path element.
        /// </summary>
        /// <remarks>The absolute path may end with a bucket that will be stripped automatically, and a leading bucket will be retained.</remarks>
        /// <param name="absolute">The absolute path that forms the first path elements.</param>
        /// <param name="relativepath">The path elements to append to the absolute path.</param>
        /// <returns></returns>
        public static string Combine(string absolute, IEnumerable<string> relativepath) {
            absolute = absolute ?? throw new ArgumentNullException("absolute");

            string r;
            // The leading '/' is recorded before trimming and is re-added below only when the
            // joined result lacks it.
            string rootmark = absolute.StartsWith("/") ? "/" : "";

            // Trailing '/' and '\' are stripped so the base ends without a separator before the
            // relative elements are joined.
            absolute = absolute.TrimEnd('/', '\\');
            r = (new string[] { absolute }.Concat(relativepath ?? Enumerable.Empty<string>())).ToPath();
            if (!r.StartsWith("/")) r = rootmark + r;
            return r;
        }

        /// <summary>
        /// Determine if the host name portion of the given <paramref name="urlfrom"/> &amp; <paramref name="urlto"/> are the same.
        /// </summary>
        /// <param name="urlfrom">The source url from which the query-string is &amp; Authority are determined.</param>
        /// <param name="urlto">The target url from which the destination's Authority is determined.</param>
        /// <returns>Boolean indicating whether the host name portion of the given <paramref name="urlfrom"/> &amp; <paramref name="urlto"/> are the same.</returns>
        public static bool AreHostNamesEqual(string urlfrom, string urlto) {
            // Both strings must be absolute URLs or the Uri constructor throws. Only Host is
            // compared, so differences in scheme, port or path are ignored.
            var from = new Uri(urlfrom);
            var to = new Uri(urlto);

            return (from.Host == to.Host);
        }
    }
}

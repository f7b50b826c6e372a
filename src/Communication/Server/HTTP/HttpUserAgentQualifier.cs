/*
 * Parses the product token of a User-Agent string, taken from an HTTP request or a plain string,
 * into a product name and an optional version, and compares that name against known client names.
 * The constructor reads the user agent, and for a request also the first accepted language, then
 * splits the first space-separated token at '/' before any property is read. The cookie and mobile
 * flags are computed lazily on first access and, as the code stands, are false for every input.
 */
using System;
using System.Linq;
using System.Web;

namespace Communication.Server.HTTP
{
    using Common;
    using Communication.Interfaces;

    /// <summary>
    ///  Evaluates the <c>User-Agent</c> tokens of an incoming <see cref="HttpRequestBase"/>.
    /// </summary>
    [ObjectFactory(999)]
    class HttpUserAgentQualifier : IUserAgentQualifier
    {
        string _productname;

        string _productversion;

        Lazy<bool> _disablecookies;

        Lazy<bool> _ismobile;

        string _language;

        string _useragent;

        public bool DisableCookies => _disablecookies.Value;

        /// <summary>
        /// Product names are compared exactly and case-sensitively, so a token of "mozilla" does
        /// not count as Mozilla.
        /// </summary>
        public bool IsMozilla => _productname == MozillaProductName;

        public bool IsMobile => _ismobile.Value;

        public string Language => _language;

        public bool IsWindowsRedirector => _productname == WindowsRedirector;

        public bool IsOSXRedirector => _productname == OSXRedirector;

        public bool IsDAVFSRedirector => _productname == LinuxRedirector;

        public string OriginalString => _useragent;

        public string Application => _productname;

        public string Version => _productversion;

        const string MozillaProductName = "Mozilla";

        const string WindowsRedirector = "Microsoft-WebDAV-MiniRedir";

        const string OSXRedirector = "WebDAVFS";

        const string LinuxRedirector = "davfs2";

        /// <summary>
        ///  HttpUserAgentQualifier constructor.
        /// </summary>
        /// <param name="argument">
        ///   Either a <see cref="HttpRequestBase"/> object, or a <see cref="string"/> object.
        ///   The first token value specifies the product name (+ optional version), 
        ///   expectedly in the form OWS product [ "/" version ].
        /// </param>
        public HttpUserAgentQualifier(object argument)
        {
            string language;

            // A request supplies both the user agent and the language, and a plain string supplies
            // no language. Any other argument, null included, fails both type tests and is
            // rejected.
            if ((argument as HttpRequestBase) is HttpRequestBase request)
            {
                _useragent = request.UserAgent;
                language = SelectLanguage(request.UserLanguages);
            }
            else if((argument as string) is string user_agent)
            {
                _useragent = user_agent;
                language = null;
            }
            else
            {
                throw new ArgumentException("E2196-19: user agent qualifier argument [" + argument + "] was not supported.");
            }

            ParseUserAgent(_useragent);

            _disablecookies = new Lazy<bool>(AreCookiesDisabled);
            _ismobile = new Lazy<bool>(DetectMobileClient);
            _language = language;
        }

        public override string ToString()
        {
            return GetType().Name + "(" + _productname + ")";
        }

        void ParseUserAgent(string argument)
        {
            // A null user agent is treated as empty, which leaves both name and version null.
            argument = argument ?? string.Empty;

            // Only the leading token is split off: "Mozilla/5.0 (Windows NT 10.0)" gives name
            // "Mozilla" and version "5.0", while "davfs2" gives name "davfs2" and a null version.
            var tokens = argument.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (0<tokens.Length)
            {
                var product = tokens[0].Split('/');
                _productname = product.First();
                _productversion = product.Skip(1).FirstOrDefault();
            }
            else
            {
                _productname = null;
                _productversion = null;
            }
        }

        string SelectLanguage(string[] languages)
        {
            // Only the first listed language is kept, and a null or empty array yields null.
            return languages?.FirstOrDefault();
        }

        bool AreCookiesDisabled()
        {
            // Every product name, Mozilla included, reaches the same branch, so cookies are never
            // reported as disabled.
            switch (_productname)
            {
                case MozillaProductName:
                default:
                    return false;
            }
        }

        bool DetectMobileClient()
        {
            return false;
        }
    }
}

using System;
using System.Web;

using Communication.Interfaces;

namespace Communication.Server.DAV
{
    /// <summary>
    /// One DAV request: its HTTP context, the file system it addresses, the path, the If
    /// preconditions and the action selected for its method.
    /// </summary>
    public class DAVContext
    {
        public HttpContextBase Context { get; set; }

        public IDAVFileSystemBinding Binding { get; set; }

        public IDAVFileSystemBinding FileSystem { get; set; }

        /// <summary>
        /// The URI the DAV namespace is rooted at (the handler's prefix on this host).
        /// </summary>
        public Uri BaseURI { get; set; }

        public IWebBrowserSession Session { get; set; }

        public DAVCondition Precondition { get; set; }

        public string[] Path { get; set; }

        public IDAVAction Action { get; set; }
    }
}

/*
 * Serves GET requests. A file is streamed out with its content type unless the client already
 * holds its current entity tag. A collection is rendered in the directory-listing format.
 */
using System.Linq;
using System.Threading.Tasks;

using Common;

using Communication.Interfaces;
using Communication.Server.DAV.Abstract;

namespace Communication.Server.DAV.Actions
{
    public class DAV_GET : DAVActionAsync
    {
        protected override bool EnablePathTranslation
        {
            get { return true; }
        }

        public DAV_GET(DAVContext davc) : base(davc)
        {}

        public override async Task<int> BeginExecute()
        {
            if (!Info.IsExisting) {
                throw new DAVException(404, "E4330-02: file or collection not found (" + Info.Path.ToRootedPath() + ").");
            }

            if (Info.IsFile)
            {
                // If-None-Match containing the file's current ETag means the client's cached copy
                // is current, so the reply is 304 with no body written.
                if (Parameters.IfNoneMatch.Contains(Info.ETag))
                {
                    Response.StatusCode = 304;
                }
                else
                {
                    Response.ContentType = Info.ContentType;
                    await FS2.ReadContent(Info, Response.OutputStream);
                }
            }
            else if (Info.IsCollection)
            {
                // Collections get no ETag check; the listing is always generated.
                GetContent(Info, new DAVDirectoryListingFormat());
            }
            else
            {
                throw new DAVException(403, "E4330-03: object kind was not supported.");
            }
            // The returned 0 carries no HTTP status; statuses are set on Response instead.
            return 0;
        }
    }
}

/*
 * PROPFIND action for an existing target. It uses the file system's own PropFind when the richer
 * binding is available, and otherwise falls back to property-find content. Both paths set 207
 * Multi-Status.
 */
using Common;

using Communication.Interfaces;

namespace Communication.Server.DAV.Actions
{
    internal class DAV_PROPFIND : DAVAction
    {
        public DAV_PROPFIND(DAVContext davc) : base(davc)
        {}

        public override void Execute()
        {
            var dbinding = Info;
            if (!dbinding.IsExisting)
            {
                Warning(ShowWarnings,
                    "W4434-04: object " + dbinding.Path.ToRootedPath().Quote() + " was not found.");
                // The warning is logged only when ShowWarnings is on, but the 404 is thrown either
                // way.
                throw new DAVException(404, "E4330-01: requested object does not exist.");
            }

            // Without a parsed request body, it defaults to all properties at the request's Depth.
            var pfp = Parameters.PropertyFind ?? new Data.DAVPropFindParameters { Depth = Parameters.Depth, AllProperties = true };

            if (FileSystem is IDAVFileSystemBinding2 fs2)
            {
                var xmldoc = fs2.PropFind(dbinding, pfp);
                SendResponse ( xmldoc );
            }
            else
            {
                GetContent(dbinding, new DAVPropFindFormat());
            }
            Response.StatusCode = 207; // "Multi-Status"
        }
    }
}

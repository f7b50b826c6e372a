/*
 * PROPPATCH action: after a 404 check on the target, it hands the patch to the file system's
 * PropPatch and sends back the XML result. File systems without that binding cause
 * NotSupportedException.
 */
using System;

using Communication.Interfaces;

namespace Communication.Server.DAV.Actions
{
    internal class DAV_PROPPATCH : DAVAction
    {
        public DAV_PROPPATCH(DAVContext davc) : base(davc)
        {}

        public override void Execute()
        {
            var dbinding = Info;
            if (!dbinding.IsExisting)
                throw new DAVException(404);

            if (FileSystem is IDAVFileSystemBinding2 fs2)
            {
                var xmldoc = fs2.PropPatch(dbinding, Parameters.PropertyPatch);
                SendResponse ( xmldoc );
            }
            else
            {
                throw new NotSupportedException();
            }
        }
    }
}

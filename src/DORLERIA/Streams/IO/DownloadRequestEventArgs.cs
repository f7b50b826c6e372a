/*
 * Carries a download request for one stream key up the I/O context chain, so that handlers can add
 * repository locations and optionally attach a security context.
 */
using DORLERIA.Diagnostics;
using DORLERIA.Repositories.Data;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Diagnostics;
using DORLERIA.Streams.IO.Contexts;
using Common;
using Security.Context;

namespace DORLERIA.Streams.IO
{
    public class DownloadRequestEventArgs
    {
        public RepositoryLocatorList Repositories { get; }

        public byte[] StreamKey { get; }

        public ISecurityContext Security { get; set; }

        public DownloadRequestEventArgs(byte[] streamkey)
        {
            StreamKey = streamkey;
            // The list starts empty; each context's download handler appends to it.
            Repositories = new RepositoryLocatorList(true);
        }
    }
}

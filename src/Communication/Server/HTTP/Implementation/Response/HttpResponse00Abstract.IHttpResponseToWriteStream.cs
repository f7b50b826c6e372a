/*
 * Wraps each stream-side content write in a WriteContentEvent, hands it to the response's event
 * queue, and blocks the caller until that event has been waited on and validated.
 */
using System.Web;

using Communication.Server.HTTP.Abstract;
using Common;

namespace Communication.Server.HTTP.Implementation.Response
{
    public abstract partial class HttpResponse00Abstract : HttpResponseBase, IHttpResponseToWriteStream
    {
        #region IHttpResponseToWriteStream

        void IHttpResponseToWriteStream.WriteContent(byte[] buffer, int offset, int count)
        {
            // The event keeps a reference to the caller's array, not a copy, and the call does not
            // return until the queued event has been waited on.
            WriteContentEvent e = new WriteContentEvent(buffer, offset, count);
            this.QueueEvent<WriteContentEvent>(e).WaitAndValidate();
        }

        #endregion
    }
}

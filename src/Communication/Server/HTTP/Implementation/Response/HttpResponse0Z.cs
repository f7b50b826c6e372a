/*
 * Turns the context's callback-style reads of the encoded header and the content into queued
 * events. Each read covers the whole supplied buffer and reports the byte count and any error
 * through the callback once the event completes.
 */
using System;
using System.Web;

using Communication.Server.HTTP.Abstract;

namespace Communication.Server.HTTP.Implementation.Response
{
    public abstract class HttpResponse0Z : HttpResponse09Diagnostics, IHttpResponseToContext
    {
        void IHttpResponseToContext.ReadEncodedHeader(byte[] buffer, Action<int, Exception> callback)
        {
            ReadHeaderEvent e = new ReadHeaderEvent(buffer, 0, buffer.Length);
            // The handler is attached before the event is queued, so a completion that happens
            // during QueueEvent is not missed.
            e.OnComplete += (sender, args) =>
            {
                // Result and Error are read from the completed event; the buffer is filled from
                // offset 0 up to its full length.
                callback.Invoke(e.Result, e.Error);
            };

            this.QueueEvent<ReadHeaderEvent>(e);
        }

        void IHttpResponseToContext.ReadContent(byte[] buffer, Action<int, Exception> callback)
        {
            ReadContentEvent e = new ReadContentEvent(buffer, 0, buffer.Length);
            e.OnComplete += (sender, args) =>
            {
                callback.Invoke(e.Result, e.Error);
            };

            this.QueueEvent<ReadContentEvent>(e);
        }
    }
}

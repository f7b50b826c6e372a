/*
 * Fetches a page and turns it into PhtmlConverter's diagnostic HTML on the event queue of a
 * StatefulObject. Scan queues a ScanEvent and waits on it. ProcessScan, the registered handler,
 * starts Download and completes the event from a continuation. Download stores a MemoryStream on
 * the event, and Convert rewinds it, so Scan returns a stream ready to read from the start.
 */
using System;
using System.Net;
using System.IO;
using System.Threading.Tasks;
using Common;
using Common.Stateful;

using static Common.Log;

namespace Presentation.PHTML
{
    public class SiteScanner : StatefulObject
    {
        private class ScanEvent : StatefulObject.WaitableEventBase
        {
            public Uri URI { get; }
            public Stream Content { get; set; }
            public ScanEvent(Uri uri)
            {
                URI = uri;
            }
        }

        public SiteScanner()
        {
            AddHandler<ScanEvent>(ProcessScan);
        }

        private void ProcessScan(ScanEvent e)
        {
            // t.Exception is null when Download succeeds. On failure it is the AggregateException,
            // which is passed to Complete.
            Download(e).ContinueWith(t => e.Complete(t.Exception));
        }
        async Task Download(ScanEvent e)
        {
            HttpWebResponse wr = null;
            try
            {
                var wq = WebRequest.CreateHttp(e.URI);
                wq.CookieContainer = new CookieContainer();
                wq.UserAgent = "MediaSummary/1.0";
                wq.Accept = "text/html";
                // GetResponseAsync throws WebException for error statuses. Content then stays null
                // and wr stays null.
                wr = (HttpWebResponse)await wq.GetResponseAsync();

                Stream output;
                e.Content = output = new MemoryStream();

                using (var input = wr.GetResponseStream())
                {
                    var phtml = new PhtmlConverter();
                    phtml.BaseURI = e.URI;
                    phtml.Convert(input, 0, output);
                }
            }
            finally
            {
                // The response is disposed even if the conversion throws.
                wr?.Dispose();
            }
        }

        public Stream Scan(Uri uri)
        {
            return this.QueueEvent(new ScanEvent(uri)).WaitAndValidate().Content;
        }
    }
}

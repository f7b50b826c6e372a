/*
 * Keeps the headers parsed so far for a read stream. Subclasses call StartHeaders and AddHeader
 * while parsing, and the list is also emptied on entering any state that implements IHeadersReset.
 * OnGetHeaders returns this live list, and the base class copies it when answering a header
 * request.
 */
using System.Collections.Generic;

namespace Serialization.MIME
{
    public abstract class HeaderedInternetReadStream: InternetReadStream
    {
        protected readonly List<IMimeHeader> _headers;

        protected HeaderedInternetReadStream()
        {
            _headers = new List<IMimeHeader>();
        }


        protected void StartHeaders() => _headers.Clear();

        protected void AddHeader(string name,string value) => _headers.Add(InternetStream.ParseHeader(name,value));


        protected override IEnumerable<IMimeHeader> OnGetHeaders() => _headers;



        protected override void OnStateChanged(InternetStream.StateBase sold,InternetStream.StateBase snew)
        {
            base.OnStateChanged(sold,snew);
            if(snew is InternetStream.IHeadersReset)
            {
                this._headers.Clear();
            }
        }
    }
}

/*
 * Write-side stream that emits MIME headers as "Name: Value" lines ending in CRLF. Each header
 * write is queued as an event and waited for. Its handler asks the subclass to switch into a
 * Header state, records the header in that state and writes the line. A Header state keeps its
 * part's headers and latest Content-Type. The change from a Header state to a Content state writes
 * the blank line that closes the header block.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Common;
using Serialization.MIME.Headers;

namespace Serialization.MIME
{
    public abstract class HeaderedInternetWriteStream:InternetWriteStream
    {
        protected interface IParentedHeader
        {
            Header Parent { get; }
        }

        /// <summary>
        /// State for one part's header block, enumerable over the headers written so far; Parent is
        /// supplied by subclasses to link nested parts.
        /// </summary>
        protected abstract class Header:InternetStream.StateBase,IEnumerable<IMimeHeader>,IParentedHeader
        {
            public abstract Header Parent { get; }
            /// <summary>
            /// The most recently added ContentTypeHeader wins, and IsMultipart stays false until
            /// one is added.
            /// </summary>
            public ContentTypeHeader ContentType { get; private set; }
            public bool IsMultipart => this.ContentType != null && this.ContentType.IsMultiPart;
            private readonly List<IMimeHeader> _headers;
            public Header()
            {
                _headers = new List<IMimeHeader>();
            }
            public void Add(IMimeHeader header)
            {
                _headers.Add(header);
                if(header is ContentTypeHeader)
                {
                    this.ContentType = (ContentTypeHeader) header;
                }
            }

            public IEnumerator<IMimeHeader> GetEnumerator()
            {
                return this._headers.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this._headers.GetEnumerator();
            }

            /// <summary>
            /// Appends the hash code in hex so distinct Header instances can be told apart in state
            /// and error messages.
            /// </summary>
            public override string ToString() => base.ToString() + "(" + this.GetHashCode().ToString("X8") + ")";
        }


        /// <summary>
        /// State while a part's body is written; it keeps the Header it belongs to (required) and a
        /// transfer-encoding transform, which may be null.
        /// </summary>
        protected class Content:InternetStream.StateBase
        {
            public readonly Header Header;
            public readonly IMimeTransferEncodingTransform Transform;

            public Content(Header header,IMimeTransferEncodingTransform transform)
            {
                this.Header = header??throw new ArgumentNullException();
                this.Transform = transform;
            }
        }

        /// <summary>
        /// Valid only in a Header or Content state; in any other state, for example before the
        /// first header, it throws InvalidOperationException.
        /// </summary>
        public IEnumerable<IMimeHeader> Headers
        {
            get
            {
                if(this.State is Header header)
                {
                    return header;
                }
                else if(this.State is Content content)
                {
                    return content.Header;
                }
                throw new System.InvalidOperationException();
            }
        }


        protected HeaderedInternetWriteStream():base()
        {
            // The handler is registered at construction so every queued WriteHeaderEvent reaches
            // ProcessWriteHeader.
            this.AddHandler<WriteHeaderEvent>(this.ProcessWriteHeader);
        }

        public void WriteHeader(IMimeHeader header)
        {
            // Blocks until the handler completes the event; an error passed to Complete is handed
            // back through WaitAndValidate.
            this.QueueEvent(new WriteHeaderEvent(header)).WaitAndValidate();
        }

        public void WriteHeader(string name,string value) 
        {
            WriteHeader(InternetStream.ParseHeader(name, value));
        }
        public void WriteHeaders(IEnumerable<IMimeHeader> headers)
        {
            foreach(var h in headers)this.WriteHeader(h);
        }

        /// <summary>
        /// Implementations must leave the stream in a Header state, otherwise the write fails with
        /// InvalidOperationException.
        /// </summary>
        protected abstract void SwitchToHeader();

        protected class WriteHeaderEvent:WaitableEvent
        {
            public readonly IMimeHeader Header;
            public WriteHeaderEvent(IMimeHeader header)
            {
                this.Header = header;
            }

            public override string ToString() => GetType().Name + $"({this.Header?.ToString()})";
        }

        protected Header HeaderState => (this.State as Header)??throw new InvalidOperationException();

        private void ProcessWriteHeader(WriteHeaderEvent e)
        {
            IMimeHeader h = e.Header;
            // Every exception is caught and passed to e.Complete, so it reaches the waiting writer
            // instead of stopping event processing.
            try
            {
                this.SwitchToHeader();

                if(this.State is Header header)
                {
                    // The header is recorded before its line is written, so a Content-Type becomes
                    // visible in the state right away.
                    header.Add(h);
                    // The value is written as given, with no folding or encoding done here.
                    this.WriteLine($"{h.Name}: {h.Value}");
                }
                else
                {
                    throw new InvalidOperationException($"Cannot write header in state [{this.State}].");
                }
                e.Complete(null);
            }
            catch(Exception x)
            {
                e.Complete(x);
            }         
        }

        public override void WriteObject(object argument)
        {
            if(argument is InternetHeader header)
            {
                this.WriteHeader(header.Name,header.Value);
            }
            else
            {
                // Only InternetHeader objects are accepted; any other argument throws
                // ArgumentException.
                throw new ArgumentException($"E2204-23: MIME write argument [{argument}] was not accepted.");
            }
        }

        protected void WriteLine(string line)
        {
            // Encoding.ASCII turns every non-ASCII character into '?', so values must already be
            // ASCII.
            var data = Encoding.ASCII.GetBytes(line+"\r\n");
            this.WriteOutput(data,0,data.Length);
        }

        protected void WriteHeaderTerminator()
        {
            this.WriteLine(String.Empty);
        }

        protected override void OnStateChanged(InternetStream.StateBase sold,InternetStream.StateBase snew)
        {
            base.OnStateChanged(sold,snew);
            // Only this transition writes the terminator: headers "A: 1" and "B: 2" followed by
            // content produce "A: 1\r\nB: 2\r\n\r\n".
            if(sold is Header && snew is Content)
            {
                this.WriteHeaderTerminator();
            }

        }
    }
}

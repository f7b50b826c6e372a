/*
 * Reads multipart form data by starting processing inside a boundary context built from the
 * boundary parameter of the content-type header.
 */
using Serialization.MIME.Headers;
using System;
using System.IO;

namespace Serialization.MIME
{
    public class FormDataReadStream: MimeReadStream
    {
        private readonly ContentTypeHeader _typeheader;
        private readonly string _boundary;

        public FormDataReadStream(Stream input,ContentTypeHeader header):base(input)
        {
            _typeheader = header;
            // A content-type header without a boundary fails here, at construction, with
            // ArgumentNullException.
            _boundary = header.Boundary??throw new ArgumentNullException();
        }


        protected override void OnBeginProcessing() => PushContext(new ContextWithBoundary(this,_boundary,true));
    }
}

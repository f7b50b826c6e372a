using System.IO;
using System.Linq;
using System.Text;

using Serialization.MIME;
using Serialization.MIME.Headers;

using Xunit;

namespace Security.Tests.Serialization
{
    public class MimeTests
    {
        [Fact]
        public void MultipartFormIsReadIntoItsParts()
        {
            var body = "--XyZ\r\n" +
                "Content-Disposition: form-data; name=\"a\"; filename=\"a.txt\"\r\n" +
                "Content-Type: text/plain\r\n\r\n" +
                "hello\r\nworld\r\n" +
                "--XyZ\r\n" +
                "Content-Disposition: form-data; name=\"b\"; filename=\"b.bin\"\r\n" +
                "Content-Transfer-Encoding: base64\r\n\r\n" +
                "AAEC/w==\r\n" +
                "--XyZ--\r\n";
            var header = new ContentTypeHeader("multipart/form-data; boundary=XyZ");

            var parts = new System.Collections.Generic.List<(string, byte[])>();
            using (var stream = new FormDataReadStream(new MemoryStream(Encoding.ASCII.GetBytes(body)), header))
            {
                while (stream.MoveNext())
                {
                    var disposition = stream.Headers.OfType<ContentDispositionHeader>().LastOrDefault();
                    var content = new MemoryStream();
                    stream.CopyTo(content);
                    parts.Add((disposition?.FileName, content.ToArray()));
                }
            }

            Assert.Equal(new[] { "a.txt", "b.bin" }, parts.Select(p => p.Item1));
            Assert.Equal("hello\r\nworld", Encoding.ASCII.GetString(parts[0].Item2));
            Assert.Equal(new byte[] { 0, 1, 2, 0xff }, parts[1].Item2);
        }

        [Fact]
        public void HeadersParseTheirAttributes()
        {
            var type = (ContentTypeHeader)InternetStream.ParseHeader("Content-Type", "Text/HTML; charset=utf-8; boundary=\"b 1\"");
            Assert.Equal(("text/html", "utf-8", "b 1"), (type.ContentType, type.CharSet, type.Boundary));

            var disposition = (ContentDispositionHeader)InternetStream.ParseHeader("Content-Disposition", "attachment; name=f; filename=\"résumé 1.pdf\"");
            Assert.Equal(("attachment", "f", "résumé 1.pdf"), (disposition.Kind, disposition.ElementName, disposition.FileName));

            var encoding = new global::Serialization.Encodings.Rfc2047Encoding();
            Assert.Equal("r\u20ac 1.pdf", encoding.Decode(encoding.Encode("r\u20ac 1.pdf")));
            Assert.Equal("caf\u00e9 au lait", encoding.Decode("=?iso-8859-1?Q?caf=E9_au_lait?="));

            Assert.IsType<SomeInternetHeader>(InternetStream.ParseHeader("X-Other", "x"));
            Assert.Equal("Thu, 02 Jan 2025 03:04:05 +0000", new Rfc822DateTimeConverter().FormatDateTime(new System.DateTime(2025, 1, 2, 3, 4, 5, System.DateTimeKind.Utc)));
        }

        [Fact]
        public void AnEncodedFileNameKeepsThePlainTextAroundItsEncodedWords()
        {
            var disposition = (ContentDispositionHeader)InternetStream.ParseHeader("Content-Disposition", "attachment; filename=\"Offer =?utf-8?Q?M=C3=BCller?= (2).pdf\"");
            Assert.Equal("Offer M\u00fcller (2).pdf", disposition.FileName);
            // Whitespace between two encoded words is not part of the text.
            Assert.Equal("ab", new global::Serialization.Encodings.Rfc2047Encoding().Decode("=?utf-8?Q?a?= =?utf-8?Q?b?="));
        }

        [Fact]
        public void AQuotedPrintableEscapeAcrossTheReadBufferIsDecoded()
        {
            var body = "--XyZ\r\n" +
                "Content-Disposition: form-data; name=\"a\"; filename=\"a.txt\"\r\n" +
                "Content-Transfer-Encoding: quoted-printable\r\n\r\n" +
                "caf=E9 ok\r\n" +
                "--XyZ--\r\n";
            var content = new MemoryStream();
            using (var stream = new FormDataReadStream(new MemoryStream(Encoding.ASCII.GetBytes(body)), new ContentTypeHeader("multipart/form-data; boundary=XyZ")))
            {
                stream.BufferSize = 7;
                Assert.True(stream.MoveNext());
                stream.CopyTo(content);
            }

            Assert.Equal("caf\u00e9 ok", Encoding.GetEncoding("iso-8859-1").GetString(content.ToArray()));
        }
    }
}

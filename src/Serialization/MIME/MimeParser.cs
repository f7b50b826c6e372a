using System.Collections.Generic;
using System.IO;
using Serialization.MIME.Exceptions;

namespace Serialization.MIME
{
    /// <summary>
    /// Knows how to parse an arbitrary input <see cref="Stream"/> into a <see cref="MimeCollection"/>.
    /// </summary>
    public class MimeParser
    {
        /// <summary>
        /// Represents a digest that needs to be prepared.
        /// </summary>
        private class DigestToPrepare
        {
            public DigestToPrepare(string algorithm, string method)
            {
                Algorithm = algorithm;
                Method = method;
            }

            public string Algorithm { get; }
            public string Method { get; }
        }

        private List<DigestToPrepare> _toprepare;

        /// <summary>
        /// Constructs a new <see cref="MimeParser"/>.
        /// </summary>
        public MimeParser()
        {
            _toprepare = new List<DigestToPrepare>();
        }

        /// <summary>
        /// Adds a prepared content digest to be analyzed.
        /// </summary>
        /// <param name="algorithm"></param>
        /// <param name="method"></param>
        /// <returns></returns>
        public MimeParser WithPrepareDigest(string algorithm, string method)
        {
            _toprepare.Add(new DigestToPrepare(algorithm, method));
            return this;
        }


        /// <summary>
        /// Knows how to parse some <paramref name="data"/> into a <see cref="MimeCollection"/>.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        /// <exception cref="MimeFormatException"></exception>
        public MimeCollection ParseData(Stream data)
        {
            MimeReadStream p;

            // An existing MimeReadStream is used as it is: the queued digests are not prepared for
            // it and MoveNext is not called, so its position is up to the caller.
            if (data is MimeReadStream m)
            {
                p = m;
            }
            else
            {
                p = new MimeReadStream(data);

                // prepare possible digests
                foreach (var k in _toprepare)
                {
                    // Digests are prepared before the first MoveNext so the digest can cover the
                    // content from the start.
                    p.PrepareDigest(k.Algorithm, k.Method);
                }

                // The stream is advanced to its first part here; input with no header is rejected
                // at once instead of yielding an empty collection.
                if (!p.MoveNext())
                {
                    throw new MimeFormatException("E2204-32: MIME input data missed a header.", null);
                }
            }

            return new MimeCollection(p);
        }
    }
}

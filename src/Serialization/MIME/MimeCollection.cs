using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Serialization.MIME
{
    /// <summary>
    /// Represents the content of a root <see cref="MimeReadStream"/> together with additionally supplied headers.
    /// </summary>
    public class MimeCollection : IMimeContext
    {
        /// <inheritdoc/>
        public IEnumerable<IMimeHeader> Headers => _mime.Headers.Concat(_additionalheaders).ToList();

        /// <inheritdoc/>
        public Stream Content => _mime;

        /// <inheritdoc/>
        public int NestingLevel => _mime.NestingLevel;

        /// <summary>
        /// Constructs a new <see cref="MimeCollection"/> from the <paramref name="mime"/> as root <see cref="MimeReadStream"/>.
        /// </summary>
        /// <param name="mime"></param>
        public MimeCollection(MimeReadStream mime)
        {
            _mime = mime;
            _additionalheaders = new List<IMimeHeader>();
        }
        /// <inheritdoc/>
        public override string ToString()
            => GetType().Name + "(" + Content?.ToString() + ")";

        /// <inheritdoc/>
        public bool MoveNext()
        {
            // Added headers belong to the current part only and are dropped when the collection
            // moves on.
            _additionalheaders.Clear();
            return _mime.MoveNext();
        }
        /// <inheritdoc/>
        public void AddHeader(IMimeHeader header)
        {
            _additionalheaders.Add(header);
        }

        /// <inheritdoc/>
        public void PrepareDigest(string algorithm, string method)
        {
            _mime.PrepareDigest(algorithm, method);
        }
        /// <inheritdoc/>
        public byte[] GetDigest(string algorithm, string method)
        {
            return _mime.GetDigest(algorithm, method);
        }
        private readonly MimeReadStream _mime;
        private readonly List<IMimeHeader> _additionalheaders;
    }
}

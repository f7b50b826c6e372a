using System;
using System.IO;
using Common;

namespace DORLERIA.Streams
{
    /// <summary>
    /// Opens stored stream content from a repository: a source "d &lt;base32 key&gt;" names the key
    /// itself; otherwise the content's original digest is the key.
    /// </summary>
    public class ContentSourceParser
    {
        private readonly IStreamRepository _repository;

        public ContentSourceParser(IStreamRepository repository)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        public Stream Parse(IStreamContent content)
        {
            byte[] key = content.OriginalDigest;
            var source = content.Source;

            if (source != null && source.StartsWith("d ", StringComparison.Ordinal))
            {
                key = Base32Encoding.GetBytes(source.Substring(2).Trim());
            }

            if (key == null)
            {
                throw new InvalidDataException("E4384-14: stream content [" + content + "] has no key to read.");
            }

            return _repository.Get(key);
        }
    }
}

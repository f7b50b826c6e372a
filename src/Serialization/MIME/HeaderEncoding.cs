/*
 * Applies RFC 2047 encoding to a display name only when it contains a character below space or
 * at/above 127; other names pass unchanged.
 */
using Serialization.Encodings;
using System.Linq;

namespace Serialization.MIME
{
    public static class HeaderEncoding
    {
        public static string EncodeDisplayName(string name)
        {
            if(name.Any(c=>' '>c || 127<=c))
            {
                name = new Rfc2047Encoding().Encode(name);
            }
            return name;
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Common.Tokens;

namespace Common.Tokenization
{
    /// <summary>
    /// One regular expression made of the patterns of several token types, tried in the order
    /// given: at each position the first pattern that matches decides the token.
    /// </summary>
    public class TokenizerExpression
    {
        private readonly List<TokenTypeInfo> _infos;
        private readonly Regex _regex;

        public IEnumerable<TokenTypeInfo> Infos => _infos;

        public TokenizerExpression(List<TokenTypeInfo> infos)
        {
            _infos = infos.Where(i => i.Attribute != null).ToList();

            var pattern = new StringBuilder(@"\G(?:");
            for (int i = 0; i < _infos.Count; ++i)
            {
                if (0 < i)
                {
                    pattern.Append('|');
                }
                pattern.Append("(?<t").Append(i).Append('>').Append(_infos[i].Attribute.Expression).Append(')');
            }
            pattern.Append(')');

            _regex = new Regex(pattern.ToString(), RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// The token that starts at the position, or null when no pattern matches there (or a
        /// pattern matches only empty text).
        /// </summary>
        public Token Match(string text, int position)
        {
            var match = _regex.Match(text, position);
            if (!match.Success || 0 == match.Length)
            {
                return null;
            }
            for (int i = 0; i < _infos.Count; ++i)
            {
                if (match.Groups["t" + i].Success)
                {
                    return _infos[i].CreateToken(match.Value);
                }
            }
            return null;
        }
    }
}

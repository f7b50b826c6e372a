/*
 * Comment token whose elements are copied from the given tokens, whose text is joined from them
 * and whose location is that of the first token. Empty input throws.
 */
using System.Collections.Generic;
using System.Linq;

namespace Common.Tokens
{
    using Extensions;

    public sealed class MultiLineCComment : Comment
    {
        public MultiLineCComment( IEnumerable<Token> tokens )
        {
            _elements = tokens.ToArray();
            _text = _elements.ToSeparatorList();
            WithLocation( tokens.First() );
        }
    }
}

/*
 * Composite token whose text and location come from its tokens.
 */
using System.Collections.Generic;

namespace Common.Tokens
{
    public sealed class XmlDocumentToken : Composite
    {
        public XmlDocumentToken( IEnumerable<Token> tokens ) : base( tokens )
        {
        }
    }
}

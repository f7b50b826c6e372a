using System.Collections.Generic;
using System.Linq;

namespace Common.Tokens
{
    /// <summary>
    /// Expands composite tokens into their parts.
    /// </summary>
    public static class TokenExpansion
    {
        /// <summary>
        /// Replaces every composite whose type the selector picks by its elements, recursively;
        /// all other tokens pass unchanged. A null selector expands nothing.
        /// </summary>
        public static IEnumerable<Token> Expand( this IEnumerable<Token> tokens, TypeSelector expand )
        {
            foreach( var token in tokens )
            {
                if( expand != null && token is Composite composite && composite.Elements != null && expand( token.GetType() ) )
                {
                    foreach( var element in Expand( composite.Elements, expand ) )
                    {
                        yield return element;
                    }
                }
                else
                {
                    yield return token;
                }
            }
        }

        /// <summary>
        /// The elements of a composite, nested composites that the selector picks expanded; a token
        /// that is no composite has no elements.
        /// </summary>
        public static IEnumerable<Token> ToElements( this Token token, TypeSelector expand = null )
        {
            if( token is Composite composite && composite.Elements != null )
            {
                return Expand( composite.Elements, expand );
            }
            return Enumerable.Empty<Token>();
        }

    }
}

/*
 * Separator-joined strings built from exactly three tokens: the left part, the separator and the
 * right part. Any tokens after the third are ignored. Values yields the elements without their
 * separators.
 */
using System.Collections.Generic;
using System.Linq;

namespace Common.Tokens
{
    public abstract class SeparatedString : Composite, GeneralString
    {
        public IEnumerable<Token> Values => _elements.Where( t => !( t is Separator ) );

        protected SeparatedString( IEnumerable<Token> tokens )
        {
            var values = tokens.ToArray();

            var first = values[ 0 ];
            var separator = values[ 1 ];
            var last = values[ 2 ];

            // A left part of this string type is flattened. Example: a DottedString a.b, then ".",
            // then c, gives elements a . b . c rather than a nested string. Fewer than three
            // tokens throw on indexing.
            if( GetType().IsAssignableFrom( first.GetType() ) )
            {
                _elements = ((SeparatedString)first)._elements.Concat( new[] { separator, last } ).ToArray();
            }
            else
            {
                _elements = new[] { first, separator, last };
            }

            WithLocation( first );
            UpdateText();
        }
    }
}

/*
 * Quoted-string tokens keep the quotes among their elements, but their text is only the content
 * between the first and last element. Escape sequences in that content are replaced by the tokens
 * they stand for. Create picks the single- or double-quoted subclass from the type of the first
 * token and throws ArgumentException for anything else.
 */
using System;
using System.Linq;

namespace Common.Tokens
{
    using Extensions;

    public abstract class QuotedString : Composite, GeneralString
    {
        Token _quote;

        protected QuotedString( System.Collections.Generic.IEnumerable<Token> tokens )
            : base( tokens )
        {
            // The base constructor has already run SetElements and thus this class's UpdateText.
            // That step reads only _elements, so it does not need _quote yet.
            _quote = tokens.First();
            _elements = tokens.ToArray();
        }

        public static QuotedString Create( System.Collections.Generic.IEnumerable<Token> tokens )
        {
            var doublequote = tokens.First();

            if( doublequote is SingleQuote )
            {
                return new SingleQuotedString( tokens );
            }
            else if( doublequote is DoubleQuote )
            {
                return new DoubleQuotedString( tokens );
            }

            throw new ArgumentException( "expected quote, got " + doublequote + "." );
        }

        /// <summary>
        /// The quoted string opened by the given tokens, usually the opening quote alone.
        /// </summary>
        public static QuotedString Create( params Token[] tokens ) => Create( (System.Collections.Generic.IEnumerable<Token>)tokens );

        protected override void UpdateText( TypeSelector expand = null )
        {
            // Drops the opening and closing quote. With five elements, indexes 1 to 3 are kept.
            // With fewer than two elements, the result is empty.
            var unquotedtokens = _elements.Skip( 1 ).Take( _elements.Length - 2 );
            // A doubled quote becomes a single quote token, whose Value is its default text.
            var unescaped = unquotedtokens.Select( t => Convert( t ).Value );
            _text = unescaped.ToSeparatorList();
        }

        protected virtual Token Convert( Token token )
        {
            if( token is EscapeSequence escape )
            {
                return escape.Unescape();
            }
            return token;
        }
    }
}

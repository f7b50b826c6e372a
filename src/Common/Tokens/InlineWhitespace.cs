/*
 * Whitespace token for runs of spaces, tabs or non-breaking spaces. The string constructor assigns
 * the given text.
 */
namespace Common.Tokens
{
    using Tokenization.Attributes;

    [RegularExpression( @"[ \t\u00A0]+", Priority.Normal )]
    public sealed class InlineWhitespace : Whitespace
    {
        public InlineWhitespace()
        {
        }

        public InlineWhitespace( string value )
        {
            AssignValue( value );
        }
    }
}

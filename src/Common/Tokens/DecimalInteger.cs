/*
 * Optionally negative integer token. The int constructor stores the value's decimal text, so -7
 * gives "-7".
 */
namespace Common.Tokens
{
    using Tokenization.Attributes;

    [RegularExpression( @"[\-]?[0-9]+", Priority.Normal )]
    public sealed class DecimalInteger : IntegralNumber
    {
        public DecimalInteger()
        {
        }

        public DecimalInteger( int value )
        {
            _text = value.ToString();
        }
    }
}

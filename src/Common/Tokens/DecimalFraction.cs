/*
 * Optionally negative number with digits on both sides of the point, matched at high priority. The
 * int constructor stores the integer's plain text.
 */
namespace Common.Tokens
{
    using Tokenization.Attributes;

    [RegularExpression( @"[\-]?[0-9]+\.[0-9]+", Priority.High )]
    public sealed class DecimalFraction : Number
    {
        public DecimalFraction()
        {
        }

        public DecimalFraction( int value )
        {
            _text = value.ToString();
        }
    }
}

/*
 * Atomic name token: a letter or underscore followed by letters, digits or underscores. The string
 * constructor sets its text directly.
 */
namespace Common.Tokens
{
    using Common.Tokenization.Attributes;

    [RegularExpression( @"[A-Za-z_][A-Za-z0-9_]*", Priority.Normal )]
    public sealed class Identifier : Atomic, GeneralString, XmlSimpleName
    {
        public Identifier()
        {
        }

        public Identifier( string value )
        {
            _text = value;
        }
    }
}

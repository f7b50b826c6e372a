/*
 * Holds a string key and an object value, tagged with serialization syntax numbers 1 and 2, under
 * the class-level KeyValuePairSyntax identifier. The empty constructor allows creation before the
 * fields are set.
 */
using QUASADEX.Attributes;

namespace QUASADEX.Language.Syntax
{
    [SerializationSyntax(SyntaxIdentifier.KeyValuePairSyntax)]
    public class KeyValuePairSyntax
    {
        [SerializationSyntax(1L)]
        public string Key;

        [SerializationSyntax(2L)]
        public object Value;

        public KeyValuePairSyntax()
        { }

        public KeyValuePairSyntax(string key, object value)
        {
            Key = key;
            Value = value;
        }
    }
}

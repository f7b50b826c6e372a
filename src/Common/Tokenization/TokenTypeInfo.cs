using System;
using System.Reflection;
using Common.Tokenization.Attributes;
using Common.Tokens;

namespace Common.Tokenization
{
    /// <summary>
    /// A token type with its pattern; Attribute is null for types that carry none.
    /// </summary>
    public class TokenTypeInfo
    {
        public Type Type { get; private set; }

        public RegularExpressionAttribute Attribute { get; private set; }

        public TokenTypeInfo(Type type)
        {
            if (!typeof(Token).IsAssignableFrom(type))
            {
                throw new ArgumentException("E2252-10: token type expected, got " + type.FullName + ".");
            }
            Type = type;
            Attribute = type.IsAbstract ? null : type.GetCustomAttribute<RegularExpressionAttribute>(false);
        }

        /// <summary>
        /// A new token of this type holding the matched text.
        /// </summary>
        public Token CreateToken(string text)
        {
            return ((Token)Activator.CreateInstance(Type)).AssignValue(text);
        }

        public override string ToString() => Type.Name + "(" + Attribute?.Expression + ")";
    }
}

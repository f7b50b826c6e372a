/*
 * A condition element holding an entity tag's text. ToString wraps it in brackets and quotes and
 * doubles inner quotes, so a"b prints as ["a""b"].
 */
using System;

using Common.Tokens;

namespace Communication.Server.DAV.Conditions.Elements
{
    public class EntityTag : SimpleConditionListElement
    {
        public string Value { get; private set; }

        internal EntityTag(Token token)
        {
            Value = token.Value;
        }

        public override string ToString()
        {
            return "[\"" + Value.Replace("\"", "\"\"") + "\"]";
        }
    }
}

using System.Linq;

using Common.ParserFramework;
using Common.Tokenization;
using Common.Tokens;
using Communication.Server.DAV.Abstract;
using Communication.Server.DAV.Conditions;
using Communication.Server.DAV.Conditions.Elements;

namespace Communication.Server.DAV
{
    /// <summary>
    /// Parses the value of an If header into a <see cref="DAVCondition"/>; a malformed header is
    /// answered with 400.
    /// </summary>
    public class DAVConditionParser : DAVObjectBase
    {
        public DAVCondition Parse(string value)
        {
            var stack = new ReductionStack(new ConditionRuleCollection());

            foreach (var token in new TokenReader().Read(value))
            {
                if (token is FileDelimiter) continue;
                stack.Shift(token);
            }
            stack.Reduce(null);

            var items = stack.ToArray();
            if (items.Length == 0 || !items.All(i => i is TopLevelList))
            {
                throw new DAVException(400, "E4327-21: DAV header 'If' [" + value + "] was not accepted.");
            }

            return new DAVCondition(items.Cast<TopLevelList>());
        }
    }
}

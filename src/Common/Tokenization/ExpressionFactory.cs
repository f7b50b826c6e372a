using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Tokenization
{
    static public class ExpressionFactory
    {
        static public TokenizerExpression ConstructExpression(IEnumerable<Type> tokentypes)
        {
            TokenizerExpression expression;

            // Types without the attribute are dropped. Higher Priority values come first, and since
            // the ordering is stable, equal priorities keep their input order.
            IEnumerable<TokenTypeInfo> infos = tokentypes.Select(t => new TokenTypeInfo(t))
                                                .Where(e => e.Attribute != null)
                                                .OrderByDescending(e => e.Attribute.Priority);

            List<TokenTypeInfo> ordered = infos.ToList();

            expression = new TokenizerExpression(ordered);

            return expression;
        }

        static public TokenizerExpression CombineExpression(TokenTypeInfo info, TokenizerExpression existing)
        {
            // The new info goes first, ahead of the existing ones, whatever its priority.
            List<TokenTypeInfo> ordered = (new TokenTypeInfo[] { info }).Concat(existing.Infos).ToList();
            return new TokenizerExpression(ordered);
        }
    }
}

/*
 * Closes the quoted string opened by the constructor's quote. When the lookahead closes it, the
 * tokens above the QuotedString and the closing quote are appended to that string. The current
 * rule set is then popped.
 */
using Common.ParserFramework;
using Common.Tokens;
using System;
using System.Linq;

namespace Common.Tokenization.Rules
{
    class QuoteSuffixRule : ReductionRule
    {
        private readonly Quote _leftquote;

        public QuoteSuffixRule(Quote quote)
        {
            _leftquote = quote;
        }

        public override bool Apply(ReductionStack s, object la)
        {
            var stack = (TokenizerReductionStack)s;
            if (la is Quote)
            {
                Quote rightq = (Quote)la;
                if (_leftquote.IsClosingQuote(rightq))
                {
                    int i = -1;
                    QuotedString token;
                    // The walk down has no lower bound and relies on QuoteStartRule having pushed
                    // a QuotedString; for [QuotedString, a, b] it stops at i = -3, and Replace(3)
                    // swaps those three entries for the token.
                    while (true)
                    {
                        if (s.TryGet(i, out token))
                        {
                            break;
                        }
                        i--;
                    }
                    var elements =
                        token.Elements
                        .Concat(s.GetRange(i + 1, 0).OfType<Token>())
                        .Concat(new Quote[] { rightq});
                    token.SetElements(elements);
                    s.Replace(-i, token);
                    s.EndReduce(true);
                    stack.PopRules();
                    return true;
                }
            }
            return  false;
        }
    }
}

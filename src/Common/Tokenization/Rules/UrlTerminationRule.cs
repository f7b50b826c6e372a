/*
 * When the lookahead ends a URL, looks back past the nearest terminator for a colon with an
 * Identifier or UrlString directly below it. An active URL rule set is popped either way. On a
 * match, the tokens from there to the top are folded into one UrlString.
 */
using Common.Tokens;
using System;
using System.Linq;

namespace Common.Tokenization.Rules
{
    class UrlTerminationRule : UrlReductionRule
    {
        public override bool Apply(ParserFramework.ReductionStack s, object la)
        {
            Token token;
            UrlString tail = null;
            if (!IsTerminator(la))
            { return false; }

            var stack = (TokenizerReductionStack)s;

            //First, look for additional parts:

            //look for something like NET:SERV

            int i = -1, candidate = 1;
            // candidate stays 1 until a ColonSeparator appears, then the next lower token decides:
            // Identifier or UrlString sets 0, anything else stops the scan unmatched.
            while (i > -stack.Count)
            {
                stack.TryGet(i, out token);
                if (IsTerminator(token))
                {
                    break;
                }
                else if (candidate == 1)
                {
                    if (token is ColonSeparator)
                    {
                        candidate = 2;
                    }
                }
                else if (candidate == 2)
                {
                    if (token is Identifier)
                    {
                        candidate = 0;
                    }
                    else if (token is UrlString)
                    {
                        candidate = 0;
                        tail = (UrlString)token;
                    }
                    break;
                }
                i--;
            }
            if (stack.Top is RuleSets.UrlRuleSet)
            {
                stack.PopRules();
            }
            if (candidate == 0)
            {
                //Found a tail:
                if (tail == null)
                {
                    // With [Whitespace, NET, ':', SERV] and NET an Identifier, i ends at -3, so a
                    // new UrlString of NET, ':', SERV replaces those three.
                    Token ns = new UrlString(s.GetRange(i, 0).OfType<Token>());
                    s.Replace(-i, ns);
                }
                else
                {
                    tail.Extend(s.GetRange(i + 1, 0).OfType<Token>().ToArray());
                    s.Replace(-i, tail);
                }
                stack.EndReduce(false);
                return true;
            }
            return false;
        }
    }
}

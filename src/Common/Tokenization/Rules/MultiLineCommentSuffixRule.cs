/*
 * On an asterisk followed by a forward slash, merges the two into a terminator. It then collapses
 * the entries from the nearest initiator up to the top into one comment token and pops the current
 * rule set.
 */
using Common.ParserFramework;
using Common.Tokens;

using System;

namespace Common.Tokenization.Rules
{
    class MultiLineCommentSuffixRule : ReductionRule
    {
        private static readonly Predicate[] Pattern3 = new Predicate[]{
            ClassType(typeof(Asterisk)),
            ClassType(typeof(ForwardSlash))
        };

        public override bool Apply(ReductionStack s, object la)
        {
            var stack = (TokenizerReductionStack)s;
            if (s.MatchRight(Pattern3))
            {
                s.Replace(2, new MultiLineCCommentTerminator());
                int last = s.Count;

                // Scanning starts below the new terminator; with Count 7 and an initiator at index
                // 3, the top four entries become the comment.
                int i = last - 1;
                while (i > 0)
                {
                    i--;
                    if (s.Match<MultiLineCCommentInitiator>(i))
                    {
                        stack.ConvertRight<MultiLineCComment>(last - i);
                        stack.PopRules();
                        return true;
                    }
                }
            }
            return false;
        }
    }
}

/*
 * On a line-break lookahead, turns everything from the nearest single-line comment initiator to
 * the top into one comment token and pops the current rule set.
 */
using Common.ParserFramework;
using Common.Tokens;

namespace Common.Tokenization.Rules
{
    class SingleLineCommentSuffixRule : ReductionRule
    {
        public override bool Apply(ReductionStack s, object la)
        {
            var stack = (TokenizerReductionStack)s;
            if(la is LineBreak)
            {
                int last = s.Count;
                // Scanning starts at the top entry; with Count 5 and an initiator at index 2,
                // three entries are converted.
                int i = last - 0;
                while (i > 0)
                {
                    i--;
                    if (s.Match<SingleLineCCommentInitiator>(i))
                    {
                        stack.ConvertRight<SingleLineCComment>(last - i);
                        stack.PopRules();
                        return true;
                    }
                }
            }
            return false;
        }
    }
}

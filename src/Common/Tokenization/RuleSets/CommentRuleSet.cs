using System.Collections.Generic;
using Common.Exceptions;
using Common.ParserFramework;
using Common.Tokens;

namespace Common.Tokenization.RuleSets
{
    /// <summary>
    /// In force inside a comment: everything, whitespace included, is comment text until the
    /// suffix rule closes it. A single-line comment is also closed by the end of input.
    /// </summary>
    public class CommentRuleSet : TokenizerRuleSet
    {
        private readonly List<ReductionRule> _rules;
        private readonly bool _singleline;

        public CommentRuleSet(ReductionRule suffix, bool singleline)
        {
            _rules = new List<ReductionRule>() { suffix };
            _singleline = singleline;
        }

        public override bool KeepsWhitespace => true;

        protected override IEnumerable<ReductionRule> Rules => _rules;

        public override void EndOfInput(TokenizerReductionStack stack)
        {
            if (!_singleline)
            {
                throw new TokenizerException("E2252-17: comment was not closed.");
            }
            int i = stack.Count;
            while (0 < i--)
            {
                if (stack.Match<SingleLineCCommentInitiator>(i))
                {
                    stack.ConvertRight<SingleLineCComment>(stack.Count - i);
                    break;
                }
            }
            stack.PopRules();
        }
    }
}

using Common.ParserFramework;
using Common.Tokenization.Locations;
using Common.Tokenization.RuleSets;
using Common.Tokens;

namespace Common.Tokenization.Rules
{
    /// <summary>
    /// A forward slash on top followed by a forward slash or an asterisk opens a comment: the two
    /// become one initiator and the comment rules are pushed. A slash after a colon is left to
    /// the URL rules (://).
    /// </summary>
    class CommentStartRule : ReductionRule
    {
        public override bool Apply(ReductionStack s, object la)
        {
            if ((la is ForwardSlash || la is Asterisk) && s.TryGet(-1, out ForwardSlash slash) && !s.Match<SimpleColonSeparator>(-2))
            {
                var next = (Token)la;
                Token initiator;
                ReductionRule suffix;
                if (next is ForwardSlash)
                {
                    initiator = new SingleLineCCommentInitiator();
                    suffix = new SingleLineCommentSuffixRule();
                }
                else
                {
                    initiator = new MultiLineCCommentInitiator();
                    suffix = new MultiLineCommentSuffixRule();
                }
                if (slash.Location != null && next.Location != null)
                {
                    initiator.WithLocation(new ImmutableTokenLocation(slash, next));
                }
                s.Replace(1, initiator);
                s.PushRules(new CommentRuleSet(suffix, next is ForwardSlash));
                s.EndReduce(true);
                return true;
            }
            return false;
        }
    }
}

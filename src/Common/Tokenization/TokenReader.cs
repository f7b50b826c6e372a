using System.Collections.Generic;
using Common.Tokenization.RuleSets;
using Common.Tokens;

namespace Common.Tokenization
{
    /// <summary>
    /// Splits a text into tokens by the patterns of the token types and combines them by the
    /// rules of a rule set (by default <see cref="CFSLRuleSet"/>). The result begins with
    /// StartOfFile and ends with EndOfFile; every token carries its location.
    /// </summary>
    public class TokenReader
    {
        private readonly TokenizerRuleSet _rules;

        public TokenReaderSettings Settings { get; private set; }

        public TokenReader()
            : this(new CFSLRuleSet())
        {
        }

        public TokenReader(TokenizerRuleSet rules)
        {
            _rules = rules;
            Settings = new TokenReaderSettings();
        }

        /// <summary>
        /// Reads the whole text. A quote or block comment left open throws a TokenizerException.
        /// </summary>
        public IEnumerable<Token> Read(string text)
        {
            var result = new List<Token>();
            var tracker = new LocationTracker(null);
            var stack = new TokenizerReductionStack(_rules);

            result.Add(new StartOfFile().WithLocation(tracker));

            int position = 0;
            while (position < text.Length)
            {
                var token = stack.Expression.Match(text, position);
                if (token == null)
                {
                    // No pattern matches here: one character (a surrogate pair stays whole).
                    int length = char.IsHighSurrogate(text, position) && position + 1 < text.Length ? 2 : 1;
                    token = new UnidentifiedToken(text.Substring(position, length));
                }

                int end = position + token.Value.Length;
                tracker.StartPosition = position;
                tracker.EndPosition = end;
                token.WithLocation(tracker);
                if (token is LineBreak)
                {
                    tracker.IncrementLine(1);
                }
                else
                {
                    tracker.IncrementColumn(token.Value.Length);
                }
                position = end;

                if (!stack.Reduce(token))
                {
                    // Omitted whitespace still served as lookahead, so it ends URLs and comments.
                    if (!(Settings.OmitWhitespace && token is Whitespace && !stack.KeepsWhitespace))
                    {
                        stack.Push(token);
                    }
                }
            }

            tracker.StartPosition = tracker.EndPosition = position;
            var endoffile = new EndOfFile().WithLocation(tracker);
            stack.Reduce(endoffile);
            while (1 < stack.RuleDepth)
            {
                ((TokenizerRuleSet)stack.Top).EndOfInput(stack);
                stack.Reduce(endoffile);
            }

            result.AddRange(stack.TakeOutput());
            result.Add(endoffile);
            return result;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Common.ParserFramework;
using Common.Tokenization.RuleSets;
using Common.Tokens;

namespace Common.Tokenization
{
    /// <summary>
    /// The reduction stack of the token reader: its rule sets also choose the token patterns, and
    /// finished tokens may be emitted ahead of the rest.
    /// </summary>
    public class TokenizerReductionStack : ReductionStack
    {
        private readonly List<Token> _emitted = new List<Token>();

        public TokenizerReductionStack(TokenizerRuleSet rules)
            : base(rules)
        {
        }

        /// <summary>
        /// The token patterns of the rule set in force.
        /// </summary>
        public TokenizerExpression Expression => (Top as TokenizerRuleSet)?.Expression ?? TokenizerRuleSet.DefaultExpression;

        public bool KeepsWhitespace => (Top as TokenizerRuleSet)?.KeepsWhitespace ?? false;

        /// <summary>
        /// Replaces the count tokens at the right end by one composite T built of them.
        /// </summary>
        public void ConvertRight<T>(int count) where T : Token
        {
            IEnumerable<Token> tokens = GetRange(-count, 0).OfType<Token>().ToArray();
            var composite = (T)Activator.CreateInstance(typeof(T), new object[] { tokens });
            Replace(count, composite);
        }

        /// <summary>
        /// Moves every token on the stack to the output; nothing on it is reduced any further.
        /// </summary>
        public void Emit()
        {
            _emitted.AddRange(Clear().OfType<Token>());
        }

        /// <summary>
        /// The tokens emitted so far, then those left on the stack, which is emptied.
        /// </summary>
        public IEnumerable<Token> TakeOutput()
        {
            Emit();
            var output = _emitted.ToArray();
            _emitted.Clear();
            return output;
        }
    }
}

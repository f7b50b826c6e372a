using System;
using System.Collections.Generic;
using System.Linq;
using Common.Exceptions;
using Common.ParserFramework;
using Common.Tokens;

namespace Common.Tokenization.RuleSets
{
    /// <summary>
    /// A rule collection of the tokenizer: besides its rules it tells which token patterns apply
    /// while it is in force, whether whitespace is kept, and what the end of input means to it.
    /// </summary>
    public abstract class TokenizerRuleSet : ReductionRuleCollection
    {
        private static readonly Lazy<TokenizerExpression> _default = new Lazy<TokenizerExpression>(ConstructDefaultExpression);

        /// <summary>
        /// The patterns of all token types of the assembly, less the NonDefault ones. Types of
        /// equal priority are tried in the order of the TokenKind members.
        /// </summary>
        public static TokenizerExpression DefaultExpression => _default.Value;

        public virtual TokenizerExpression Expression => DefaultExpression;

        /// <summary>
        /// True where whitespace belongs to the text (inside quotes and comments), so it is never
        /// omitted.
        /// </summary>
        public virtual bool KeepsWhitespace => false;

        protected abstract IEnumerable<ReductionRule> Rules { get; }

        public override IEnumerable<ReductionRule> Select(ReductionStack stack, object lookahead) => Rules;

        /// <summary>
        /// Called when the input ends while this rule set is still pushed: it completes or pops
        /// itself, or throws. By default the construct it parses was left open.
        /// </summary>
        public virtual void EndOfInput(TokenizerReductionStack stack)
        {
            throw new TokenizerException("E2252-15: input ended inside " + GetType().Name + ".");
        }

        private static TokenizerExpression ConstructDefaultExpression()
        {
            var types = typeof(Token).GetDerivedTypesWithinAssembly()
                .Where(t => !t.IsAbstract && !typeof(NonDefault).IsAssignableFrom(t))
                .OrderBy(t => (int)Token.GetTokenKind(t))
                .ThenBy(t => t.FullName, StringComparer.Ordinal);
            return ExpressionFactory.ConstructExpression(types);
        }
    }
}

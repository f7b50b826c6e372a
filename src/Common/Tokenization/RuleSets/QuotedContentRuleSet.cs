using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Common.Exceptions;
using Common.ParserFramework;
using Common.Tokenization.Rules;
using Common.Tokens;

namespace Common.Tokenization.RuleSets
{
    /// <summary>
    /// In force inside a quoted string: everything is content, whitespace included, up to the
    /// quote that closes the opening one; the doubled quote is read as an escape.
    /// </summary>
    public class QuotedContentRuleSet : TokenizerRuleSet
    {
        private static readonly ConcurrentDictionary<Type, TokenizerExpression> _expressions = new ConcurrentDictionary<Type, TokenizerExpression>();

        private readonly Quote _quote;
        private readonly List<ReductionRule> _rules;
        private readonly TokenizerExpression _expression;

        /// <summary>
        /// True when the quote opened inside XML (an attribute value).
        /// </summary>
        public bool InsideXml { get; private set; }

        public QuotedContentRuleSet(Quote quote, bool xml)
        {
            _quote = quote;
            InsideXml = xml;
            _rules = new List<ReductionRule>() { new QuoteSuffixRule(quote) };
            var escape = quote.GetEscapeQuote().GetType();
            _expression = _expressions.GetOrAdd(escape, t => ExpressionFactory.CombineExpression(new TokenTypeInfo(t), DefaultExpression));
        }

        public override TokenizerExpression Expression => _expression;

        public override bool KeepsWhitespace => true;

        protected override IEnumerable<ReductionRule> Rules => _rules;

        public override void EndOfInput(TokenizerReductionStack stack)
        {
            throw new TokenizerException("E2252-16: quote " + _quote.Value + " opened at " + _quote.Location + " was not closed.");
        }
    }
}

/*
 * Holds transformation rules as kind and file-pattern pairs and picks content transformations for
 * a path by matching its last segment. Rules become wildcard rules on the first read of
 * ContentRules and are cached, so AddRule must come before the first lookup to take effect. Only
 * the TextReplacements kind yields a rule; any other kind logs a warning and is dropped.
 */
using Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DORLERIA.Publications
{
    #region 1. TransformationRules

    public class TransformationRules
    {
        private readonly List<TransformationRule> _items;
        private readonly Lazy<WildcardRule[]> _contentrules;

        #region 1.1. Properties.

        public List<TransformationRule> Items { get; }

        protected IEnumerable<WildcardRule> ContentRules => _contentrules.Value;

        #endregion

        public TransformationRules()
        {
            _items = new List<TransformationRule>();
            // The conversion runs once, on first use, and its array is reused afterwards.
            _contentrules = new Lazy<WildcardRule[]>(ValidateContentRules);
        }

        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition) Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            return;
        }

        private WildcardRule[] ValidateContentRules()
        {
            return _items.SelectMany(ValidateContentRule).ToArray();
        }

        private IEnumerable<WildcardRule> ValidateContentRule(TransformationRule rule)
        {
            switch(rule.Kind)
            {
                case "TextReplacements":
                    yield return new WildcardRule(typeof(Transformations.TextReplacements), rule.ApplyTo);
                    yield break;
            }
            // Reached only when no case matched; the iterator then ends without a rule.
            Warning(true, $"M4425-01: transformation kind {rule.Kind.Quote()} was not supported.");
        }

        public void AddRule(string kind, string applyto)
        {
            _items.Add(new TransformationRule() { Kind = kind, ApplyTo = applyto });
        }

        public IEnumerable<IContentTransformation> GetContentTransformations(string[] relativepath)
        {
            // Each call creates a fresh instance per matching rule and drops types that do not
            // implement IContentTransformation; an empty path makes Last throw.
            return ContentRules.Where(r => r.Pattern.IsMatch(relativepath.Last()))
                .Select(r => Activator.CreateInstance(r.TransformationType)).OfType<IContentTransformation>();
        }

        protected class WildcardRule
        {
            public Regex Pattern { get; }

            public Type TransformationType { get; }

            public WildcardRule(Type type, string applyto)
            {
                this.TransformationType = type;
                // Builds one regular expression from the rule's apply-to text.
                Pattern = WildcardFactory.BuildWildcardsFromList(applyto);
            }
        }
    }

    #endregion

    #region 2. TransformationRule

    public class TransformationRule
    {
        public string ApplyTo;

        public string Kind;

        public int Priority;
    }

    #endregion
}

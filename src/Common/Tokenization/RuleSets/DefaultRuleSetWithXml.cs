using System.Collections.Generic;
using System.Linq;
using Common.ParserFramework;
using Common.Tokenization.Rules;

namespace Common.Tokenization.RuleSets
{
    /// <summary>
    /// The default rules (<see cref="CFSLRuleSet"/>) that also read embedded markup: an angle
    /// bracket before a name opens XML.
    /// </summary>
    public class DefaultRuleSetWithXml : CFSLRuleSet
    {
        private static readonly ReductionRule _xmlstart = new XmlStartRule();

        protected override IEnumerable<ReductionRule> Rules => new[] { _xmlstart }.Concat(base.Rules);
    }
}

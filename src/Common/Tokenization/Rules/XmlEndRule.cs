using Common.ParserFramework;

namespace Common.Tokenization.Rules
{
    /// <summary>
    /// Once the document has been emitted (the stack is empty), the XML rules are popped.
    /// </summary>
    class XmlEndRule : ReductionRule
    {
        public override bool Apply(ReductionStack s, object la)
        {
            if (s.Count == 0)
            {
                s.PopRules();
                s.EndReduce(false);
                return true;
            }
            return false;
        }
    }
}

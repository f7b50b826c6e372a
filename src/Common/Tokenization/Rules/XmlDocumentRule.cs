/*
 * Counts element nesting while scanning down from an end element, then swaps the balanced run for
 * one XmlDocumentToken built from its tokens passed through Expand, and emits it.
 */
using Common.ParserFramework;
using Common.Tokens;
using Common.Tokens.Xml;
using System.Linq;

namespace Common.Tokenization.Rules
{
    /// <summary>
    /// If an end element has been read, this rule determines whether the outermost element has closed and, if so, replaces its tokens with one XML document token.
    /// </summary>
    class XmlDocumentRule : ReductionRule
    {
        public override bool Apply(ReductionStack s, object la)
        {
            var ts = (TokenizerReductionStack)s;
            if (s.Match<XmlEndElement>(-1))
            {
                int last = s.Count;
                int i = last - 1;
                // The top end element counts as 1; each lower end element adds 1 and each
                // non-empty XmlElement subtracts 1, so [<a>, empty <b/>, </a>] reaches 0 at index
                // 0 and Replace(3) builds the document.
                int emptycount = 1;
                int firstindex = int.MinValue;
                while (i > 0)
                {
                    i--;
                    if (s.TryGet(i, out XmlNode node))
                    {
                        if (node is XmlEndElement)
                        {
                            emptycount += 1;
                        }
                        else if (node is XmlElement)
                        {
                            XmlElement n = (XmlElement)node;
                            if (!n.IsEmptyElement)
                            {
                                emptycount--;
                            }
                        }
                        // The scan runs to the bottom, firstindex keeps the lowest index where the
                        // balance was 0, and a document is built only if the final balance is 0.
                        if (emptycount == 0)
                        {
                            firstindex = i;
                        }
                    }
                }
                if (emptycount == 0)
                {
                    var elements = ts.GetRange(firstindex, last).OfType<Token>().Expand(t => t == typeof(XmlDocumentToken));
                    XmlDocumentToken xd = new XmlDocumentToken(elements);
                    ts.Replace(last - firstindex, xd);
                    ts.Emit();
                }
            }
            // Always false, even after a document was built and emitted.
            return false;
        }
    }
}

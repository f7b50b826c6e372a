using System.Collections.Generic;
using System.Linq;
using Common.Exceptions;
using Common.ParserFramework;
using Common.Tokens;
using Common.Tokens.Xml;

namespace Common.Tokenization.Rules
{
    /// <summary>
    /// Folds a tag, from its angle bracket to the closing one on top, into an XML node: &lt;/name&gt;
    /// into an end element, &lt;!name ...&gt; and &lt;?name ...?&gt; into a notation, and
    /// &lt;name a="v" ...&gt; or &lt;name .../&gt; into an element with its attributes.
    /// </summary>
    class XmlTagRule : ReductionRule
    {
        public override bool Apply(ReductionStack s, object la)
        {
            if (!s.Match<AngleBracketRight>(-1))
            {
                return false;
            }
            int i = -2;
            while (s.TryGet(i, out object item) && !(item is AngleBracketLeft))
            {
                i--;
            }
            if (!s.Match<AngleBracketLeft>(i))
            {
                return false;
            }
            var inner = s.GetRange(i + 1, -1).OfType<Token>().Where(t => !(t is Whitespace)).ToList();
            if (inner.Count == 0)
            {
                throw new XmlTokenException("E2252-20: XML tag without a name at " + s.Get<Token>(i).Location + ".");
            }

            XmlNode node;
            var first = inner[0];
            if (first is ForwardSlash)
            {
                node = new XmlEndElement(NameOf(inner, 1));
            }
            else if (first is ExclamationMark || first is QuestionMark)
            {
                node = new XmlNotation(NameOf(inner, 1));
            }
            else
            {
                node = new XmlElement(NameOf(inner, 0));
                int end = inner.Count;
                if (inner[end - 1] is ForwardSlash)
                {
                    node.SetEmptyElement();
                    end--;
                }
                for (int k = 1; k < end; k += 3)
                {
                    if (k + 2 >= end || !(inner[k] is XmlSimpleName) || !(inner[k + 1] is EqualSign) || !(inner[k + 2] is QuotedString))
                    {
                        throw new XmlAttributeException("E2252-21: XML attribute expected at " + inner[k].Location + ", got " + inner[k] + ".");
                    }
                    node.AddAttribute(inner[k], inner[k + 2]);
                }
            }
            node.WithLocation(s.Get<Token>(i));
            s.Replace(-i, node);
            return true;
        }

        private static Token NameOf(List<Token> inner, int index)
        {
            if (index >= inner.Count || !(inner[index] is XmlSimpleName))
            {
                throw new XmlTokenException("E2252-22: XML name expected at " + inner[0].Location + ".");
            }
            return inner[index];
        }
    }
}

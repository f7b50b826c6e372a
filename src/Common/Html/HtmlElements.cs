/*
 * CloakingHtmlElement and VirtualElement add nothing to HtmlElement. GenericHtmlElement renders
 * any tag name with attributes copied from an XML collection, and Document fixes the tag to html.
 */
using System.Collections.Generic;
using System.Xml;

namespace Common.Html
{
    public abstract class CloakingHtmlElement : HtmlElement
    {
    }

    public class VirtualElement : HtmlElement
    {
    }

    public class GenericHtmlElement : HtmlElement
    {
        private string _tag;
        private XmlAttributeCollection _acol;
        public override string TagName => _tag;

        public GenericHtmlElement(string tag, XmlAttributeCollection acol = null)
        {
            _tag = tag;
            _acol = acol;
        }

        /// <summary>
        /// Replaces the base id and class output, so id and class come only from the collection,
        /// while AdditionalAttributes are still appended after them.
        /// </summary>
        protected override IEnumerable<KeyValuePair<string, string>> GetAttributes()
        {
            if (_acol != null)
            {
                foreach (XmlAttribute attr in _acol)
                    yield return new KeyValuePair<string, string>(attr.LocalName, attr.Value);
            }
        }
    }

    public class Document : HtmlElement
    {
        override public string TagName => "html";
    }
}

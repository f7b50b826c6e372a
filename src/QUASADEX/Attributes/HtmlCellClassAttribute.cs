/*
 * Gives a field or property one CSS class name, exposed through IHtmlClassNameAttribute and
 * settable only inside the class.
 */
using System;

using QUASADEX.Attributes.HTML;

namespace QUASADEX.Attributes
{
    [AttributeUsage(AttributeTargets.Property|AttributeTargets.Field)]
    public class HtmlCellClassAttribute : HtmlRenderingAttribute, IHtmlClassNameAttribute
    {
        public string ClassName { get; private set; }

        public HtmlCellClassAttribute(string css)
        {
            ClassName = css;
        }
    }
}

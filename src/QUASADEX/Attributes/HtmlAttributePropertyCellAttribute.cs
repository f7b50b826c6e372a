/*
 * Pairs an attribute name with a property name on fields or properties, and may be repeated on one
 * member. The attribute name is also passed to the HtmlAttributeRenderingAttribute base
 * constructor.
 */
using System;


using QUASADEX.Attributes.HTML;

namespace QUASADEX.Attributes
{
    [AttributeUsage(AttributeTargets.Field|AttributeTargets.Property, AllowMultiple=true)]
    public class HtmlAttributePropertyCellAttribute : HtmlAttributeRenderingAttribute
    {
        public readonly string AttributeName;
        public readonly string PropertyName;

        public HtmlAttributePropertyCellAttribute(string aname, string pname) : base(aname)
        {
            AttributeName = aname;
            PropertyName = pname;
        }
    }
}

/*
 * Marker attribute with no data for fields or properties, derived from HtmlRenderingAttribute.
 */
using System;

using QUASADEX.Attributes.HTML;

namespace QUASADEX.Attributes
{
    [AttributeUsage(AttributeTargets.Property|AttributeTargets.Field)]
    public class HtmlHiddenCellAttribute : HtmlRenderingAttribute
    {
        public HtmlHiddenCellAttribute()
        { }
    }
}

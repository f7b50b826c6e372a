/*
 * Applies to classes and enums. Each constructor passes its type name or Type straight to the
 * HtmlConverterBindingAttribute base; the parameterless one passes nothing.
 */
using System;

namespace QUASADEX.Attributes
{
    [AttributeUsage(AttributeTargets.Class|AttributeTargets.Enum)]
    public class HtmlConverterAttribute : Common.HtmlConverterBindingAttribute
    {
        public HtmlConverterAttribute()
        { }

        public HtmlConverterAttribute(string typename) : base(typename)
        { }

        public HtmlConverterAttribute(Type type) : base(type)
        { }
    }
}

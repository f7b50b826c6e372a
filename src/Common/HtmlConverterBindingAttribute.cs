using System;

namespace Common
{
    /// <summary>
    /// Names the converter that renders a class or enum as HTML, by type name or by Type; with
    /// neither, the default converter is meant.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum)]
    public class HtmlConverterBindingAttribute : Attribute
    {
        public string TypeName { get; }

        public Type Type { get; }

        public HtmlConverterBindingAttribute()
        {
        }

        public HtmlConverterBindingAttribute(string typename)
        {
            TypeName = typename;
        }

        public HtmlConverterBindingAttribute(Type type)
        {
            Type = type;
        }
    }
}

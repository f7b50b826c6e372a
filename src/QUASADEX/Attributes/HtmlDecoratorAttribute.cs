/*
 * Names a decorator type, given as a string, for a class, at most once per class.
 */
using System;

namespace QUASADEX.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class HtmlDecoratorAttribute : Attribute
    {
        public readonly string TypeName;

        public HtmlDecoratorAttribute(string typename)
        {
            TypeName = typename;
        }
    }
}

/*
 * Carries a help text. With no AttributeUsage, the default attribute targets and single use apply.
 */
using System;

namespace QUASADEX.Attributes
{
    public class HelpDescriptionAttribute : Attribute
    {
        public string Text { get; private set; }

        public HelpDescriptionAttribute(string text)
        {
            Text = text;
        }
    }
}

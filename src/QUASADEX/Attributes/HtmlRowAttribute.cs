/*
 * Abstract attribute base with a protected constructor, so only subclasses can be created.
 */
using System;

namespace QUASADEX.Attributes
{
    public abstract class HtmlRowAttribute : Attribute
    {
        protected HtmlRowAttribute()
        {
        }
    }
}

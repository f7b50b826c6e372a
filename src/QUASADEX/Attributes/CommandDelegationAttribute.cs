/*
 * Marker attribute carrying no data, allowed only on fields and properties.
 */
using System;

namespace QUASADEX.Attributes
{
    [AttributeUsage(AttributeTargets.Field|AttributeTargets.Property)]
    public class CommandDelegationAttribute : Attribute
    {
        public CommandDelegationAttribute()
        {
        }
    }
}

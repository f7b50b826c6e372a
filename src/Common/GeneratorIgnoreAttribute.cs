using System;

namespace Common
{
    /// <summary>
    /// Marks a type or member that code generators leave out.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface | AttributeTargets.Enum
                  | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
    public class GeneratorIgnoreAttribute : Attribute
    {
    }
}

using System;

namespace Common
{
    /// <summary>
    /// Marks a type (or a member of that type) that <see cref="ObjectDebugFormatter"/> prints
    /// through its ToString instead of expanding its members.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface
                  | AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public class ObjectDebugCompactAttribute : Attribute
    {
    }
}

using System;

namespace Common
{
    /// <summary>
    /// Names types that go along with the marked type wherever it is taken in, e.g. the extension
    /// classes it relies on, or the type sets a type set includes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Struct, AllowMultiple = true)]
    public class IncludeTypeAttribute : Attribute
    {
        public Type[] Types { get; }

        public IncludeTypeAttribute(params Type[] types)
        {
            Types = types ?? new Type[0];
        }
    }
}

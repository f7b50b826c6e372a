using System;

namespace Serialization.BER.Attributes
{
    /// <summary>
    /// Position of a field or property in the BER sequence of its object; ordinals start at 0.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class BEROrdinalAttribute : Attribute
    {
        public BEROrdinalAttribute(int ordinal)
        {
            Ordinal = ordinal;
        }

        public int Ordinal { get; }
    }
}

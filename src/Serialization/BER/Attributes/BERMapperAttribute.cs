using System;

namespace Serialization.BER.Attributes
{
    /// <summary>
    /// Names the type that maps a field or property to and from its BER form.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class BERMapperAttribute : Attribute
    {
        public BERMapperAttribute(Type mapperType)
        {
            MapperType = mapperType ?? throw new ArgumentNullException(nameof(mapperType));
        }

        public Type MapperType { get; }
    }
}

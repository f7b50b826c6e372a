namespace Security.ECAP
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using Security.Interfaces;
    using Security.Serialization;
    using global::Serialization.BER;

    /// <summary>
    /// BER serializer of the ECAP protocol structures: every type of this assembly tagged with a
    /// BERProtocolSerialization identifier (messages, elements, methods, reasons, tickets). Used
    /// for protected element collections and for the bytes that signatures cover.
    /// </summary>
    internal class ECAPBERSerializer : BERSerializer, ISecurityProtocolSerializer
    {
        public ECAPBERSerializer() : base(GetProtocolTypes())
        {
        }

        internal static IEnumerable<Type> GetProtocolTypes()
        {
            return typeof(ECAPBERSerializer).Assembly.GetTypes()
                .Where(t => t.GetCustomAttribute<BERProtocolSerializationAttribute>(false) != null);
        }
    }
}

/*
 * Groups nested elements into one BER-serialized list, which starts out empty rather than null.
 */
namespace Security.ECAP.Elements;

using System.Collections.Generic;
using Serialization;
using global::Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.Collection)]
public sealed class ElementCollection : Element
{
    [BERSerialization(1)]
    public List<object> Elements = new List<object>();
}

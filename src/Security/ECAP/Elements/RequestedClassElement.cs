/*
 * Carries a class identifier string as BER field 1 of this element.
 */
namespace Security.ECAP.Elements;

using Serialization;
using global::Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.RequestedClassElement)]
public class RequestedClassElement : Element
{
    [BERSerialization(1)]
    public string ClassIdentifier;
}

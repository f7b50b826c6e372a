/*
 * Carries a 64-bit sequence number; the server passes over it when reading response elements.
 */
namespace Security.ECAP.Elements;

using Serialization;
using global::Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.SequenceElement)]
internal class SequenceElement : Element
{
    [BERSerialization(1)]
    public long Number;
}

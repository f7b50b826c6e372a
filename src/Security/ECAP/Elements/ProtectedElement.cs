/*
 * Wraps enciphered content in BER field 2, alongside a method string in field 1 that has a default
 * value.
 */
namespace Security.ECAP.Elements;

using Serialization;
using global::Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.Protected)]
internal class ProtectedElement : Element
{
    [BERSerialization(1)]
    public string Method = "UBU";

    [BERSerialization(2)]
    public byte[] EncipheredContent;
}

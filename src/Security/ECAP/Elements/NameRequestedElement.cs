/*
 * Carries a qualified name; the server accepts it only when EnableNameRequested is true.
 */
namespace Security.ECAP.Elements;

using Serialization;
using global::Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.NameRequestedElement)]
internal class NameRequestedElement : Element
{
    [BERSerialization(1)]
    public string QualifiedName;
}

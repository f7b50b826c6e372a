/*
 * Carries a numeric protection-method identifier; the protection layer recognizes only 1.
 */
namespace Security.ECAP.Elements;

using Serialization;
using global::Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.ProtectionSelector)]
public class ProtectionSelectorElement : Element
{
    [BERSerialization(1)]
    public long Identifier;
}

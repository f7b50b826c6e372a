/*
 * Carries an activation code string as BER field 1 of this element.
 */
namespace Security.ECAP.Elements;

using Serialization;
using global::Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.ActivationCodeElement)]
internal class ActivationCodeElement : Element
{
    [BERSerialization(1)]
    public string ActivationCode;
}

/*
 * Carries a password string; the server logs only whether it is present.
 */
namespace Security.ECAP.Elements;

using Serialization;
using global::Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.CredentialElement)]
internal class CredentialElement : Element
{
    [BERSerialization(1)]
    public string Password;
}

/*
 * Carries encoded credential bytes, which the server copies into its OriginalCredential property.
 */
namespace Security.ECAP.Elements;

using Serialization;
using global::Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.OriginalCredential)]
internal class OriginalCredentialElement : Element
{
    [BERSerialization(1)]
    public byte[] EncodedCredential;
}

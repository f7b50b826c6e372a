/*
 * Carries a service identifier that the server copies into its ServiceIdentification property.
 */
namespace Security.ECAP.Elements;

using Serialization;
using global::Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.ServiceIdentificationElement)]
internal class ServiceIdentificationElement : Element
{
    [BERSerialization(1)]
    public string ID;
}

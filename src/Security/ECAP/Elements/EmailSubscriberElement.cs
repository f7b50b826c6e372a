/*
 * A SubscriberElement with its own serialization identifier; it carries only Name.
 */
namespace Security.ECAP.Elements;

using Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.EmailSubscriberElement)]
internal class EmailSubscriberElement : SubscriberElement
{
}

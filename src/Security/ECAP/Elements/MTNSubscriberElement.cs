/*
 * A SubscriberElement with a distinct serialization identifier; it carries only Name.
 */
namespace Security.ECAP.Elements;

using Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.MTNSubscriberElement)]
internal class MTNSubscriberElement : SubscriberElement
{
}

/*
 * A PublicKeyElement with its own serialization identifier; it holds raw key bytes only.
 */
namespace Security.ECAP.Elements;

using Serialization;

[BERProtocolSerialization(SecuritySerializationIdentifier.AnonymousAlphaElement)]
internal class AnonymousAlphaElement : PublicKeyElement
{
}

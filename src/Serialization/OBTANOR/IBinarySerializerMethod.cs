/*
 * Serializes or deserializes one tag-map element's value within a serialization context.
 */
namespace Serialization.OBTANOR;

public interface IBinarySerializerMethod
{
    void Serialize(SerializationContext context, TagMap.Element element, object value);

	object Deserialize(SerializationContext context, TagMap.Element element);
}

/*
 * Delegate shapes for reading and writing one element's value in a context.
 */
namespace Serialization.OBTANOR.TagMap;

public delegate object ElementRead(SerializationContext context, Element element);

public delegate void ElementWrite(SerializationContext context, Element element, object value);

/*
 * Base for elements whose content is a single byte array, serialized as field 1.
 */
namespace Security.ECAP.Elements;

using global::Serialization;

public abstract class BinaryElement : Element
{
    [BERSerialization(1)]
    public byte[] RawData;

    protected BinaryElement()
    {
    }
}

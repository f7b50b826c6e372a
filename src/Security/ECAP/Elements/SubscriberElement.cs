/*
 * Base for subscriber elements, carrying a Name string as BER field 1.
 */
namespace Security.ECAP.Elements;

using global::Serialization;

public abstract class SubscriberElement : Element
{
    [BERSerialization(1)]
    public string Name;

    protected SubscriberElement()
    {
    }
}

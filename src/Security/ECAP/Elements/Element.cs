/*
 * Root type of all ECAP message elements; it holds no data.
 */
namespace Security.ECAP.Elements;

public abstract class Element
{
    protected Element()
    {
    }
}

/*
 * Abstract base for elements whose RawData holds public-key bytes.
 */
namespace Security.ECAP.Elements;

public abstract class PublicKeyElement : BinaryElement
{
    protected PublicKeyElement()
    {
    }
}

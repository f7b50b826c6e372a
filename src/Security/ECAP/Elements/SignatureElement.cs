/*
 * Abstract base for elements whose RawData holds signature bytes.
 */
namespace Security.ECAP.Elements;

public abstract class SignatureElement : BinaryElement
{
    protected SignatureElement()
    {
    }
}

/*
 * Abstract base for signature methods, with only a protected constructor.
 */
namespace Security.Methods
{
    public abstract class SignatureMethod : SecurityMethod
	{
        protected SignatureMethod() : base()
		{
		}
	}
}

/*
 * Abstract base for protection methods, with only a protected constructor.
 */
namespace Security.Methods
{
    public abstract class ProtectionMethod : SecurityMethod
	{
        protected ProtectionMethod() : base()
		{
		}
	}
}

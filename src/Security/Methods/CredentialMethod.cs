/*
 * Abstract base for credential methods, with only a protected constructor.
 */
namespace Security.Methods
{
    public abstract class CredentialMethod : SecurityMethod
	{
        protected CredentialMethod() : base()
		{
		}
	}
}

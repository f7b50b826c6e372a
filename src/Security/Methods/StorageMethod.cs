/*
 * Abstract base for storage methods, with only a protected constructor.
 */
namespace Security.Methods
{
    public abstract class StorageMethod : SecurityMethod
	{
        protected StorageMethod() : base()
		{
		}
	}
}

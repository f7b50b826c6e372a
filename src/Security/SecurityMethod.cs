/*
 * Empty abstract base type with a protected constructor, so it can only be instantiated through
 * subclasses.
 */
namespace Security
{
    public abstract class SecurityMethod
    {
        protected SecurityMethod()
        {
        }
    }
}

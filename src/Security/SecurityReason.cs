/*
 * Empty abstract base type with a protected constructor, so only derived classes can be created.
 */
namespace Security
{
    public abstract class SecurityReason
    {
        protected SecurityReason()
        {
        }
    }
}

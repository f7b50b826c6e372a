/*
 * A mutable holder with a single public, untyped Author field.
 */
namespace DORLERIA.Serialization
{
    public class ChangeSetReadParameters
    {
        public object Author;
    }
}

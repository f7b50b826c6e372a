/*
 * Base for the kinds of authenticated name. Name is serialized, and ToString prints
 * TypeName(Name).
 */
using Serialization;

namespace Security
{
    public abstract class AuthenticatedName
    {
        [BERSerialization(1)]
        public string Name;
        public override string ToString()
        {
            return GetType().Name + "(" + Name + ")";
        }
    }
}

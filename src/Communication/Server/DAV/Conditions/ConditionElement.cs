/*
 * Base for parsed condition elements; both string forms print the runtime type name.
 */
namespace Communication.Server.DAV.Conditions
{
    public abstract class ConditionElement
    {
        public override string ToString() => GetType().Name;

        public virtual string ToDebugString(int depth = 0)
        {
            return "[" + GetType().Name + "]";
        }
    }
}

/*
 * Gives a command syntax class an integer priority, read by CommandDictionary when the type is
 * registered.
 */
namespace Common
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class CommandSelectionPriorityAttribute:System.Attribute
    {
        public int Priority { get; private set; }

        public CommandSelectionPriorityAttribute(int priority)
        {
            Priority = priority;
        }
    }
}

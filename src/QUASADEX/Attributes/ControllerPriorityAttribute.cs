using System;

namespace QUASADEX.Attributes
{
    /// <summary>
    /// Describes the order in which a controller should appear in an auto-generated list.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ControllerPriorityAttribute : Attribute
    {
        /// <summary>
        /// Priority order.
        /// </summary>
        public int Priority { get; private set; }

        public ControllerPriorityAttribute(int priority)
        {
            Priority = priority;
        }
    }
}

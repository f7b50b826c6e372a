using System;


namespace QUASADEX.Attributes
{
    /// <summary>
    /// Indicates a single controller type that should be activated prior to using
    /// the given controller implementation.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ControllerDependencyAttribute : Attribute
    {
        /// <summary>
        /// Applied once for each dependency; each instance names one controller type.
        /// </summary>
        public Type ControllerType { get; private set; }

        public ControllerDependencyAttribute(Type type)
        {
            ControllerType = type;
        }
    }
}

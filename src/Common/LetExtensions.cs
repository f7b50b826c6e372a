using System;

namespace Common
{
    /// <summary>
    /// Runs an action on an object inside an expression (used with ?. so the action runs only
    /// when the object is there).
    /// </summary>
    public static class LetExtensions
    {
        /// <summary>
        /// Runs <paramref name="action"/> on <paramref name="argument"/> and returns the argument.
        /// </summary>
        public static T Let<T>(this T argument, Action<T> action)
        {
            action(argument);
            return argument;
        }
    }
}

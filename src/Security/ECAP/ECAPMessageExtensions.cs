using System.Collections.Generic;
using System.Linq;
using Security.ECAP.Messages;
using Security.Exceptions;

namespace Security.ECAP
{
    /// <summary>
    /// Access to the elements of ECAP messages.
    /// </summary>
    internal static class ECAPMessageExtensions
    {
        /// <summary>
        /// The one element of type T.
        /// </summary>
        /// <exception cref="SecurityProtocolException">no such element, or several.</exception>
        public static T GetElement<T>(this IEnumerable<object> elements)
        {
            var found = elements.OfType<T>().Take(2).ToList();
            if (found.Count == 0)
            {
                throw new SecurityProtocolException($"E2071-07: ECAP element [{typeof(T).Name}] missing.");
            }
            if (found.Count > 1)
            {
                throw new SecurityProtocolException($"E2071-08: ECAP element [{typeof(T).Name}] occurs more than once.");
            }
            return found[0];
        }

        /// <summary>
        /// The one element of type T of the message.
        /// </summary>
        /// <exception cref="SecurityProtocolException">no such element, or several.</exception>
        public static T GetElement<T>(this Message message) => message.Elements.GetElement<T>();
    }
}

/*
 * Reads typed items back out of an operation's result list by type; TryGetResult returns the
 * earliest-added match, or null and false when none matches.
 */
using System.Collections.Generic;
using System.Linq;

namespace Applications.Chat.Operations
{
    public static class IOperationExtensions
    {
        public static IEnumerable<T> GetResults<T>(this IOperation op)
        {
            return op.Context.Result.Items.OfType<T>();
        }

        public static bool TryGetResult<T>(this IOperation op, out T result) where T : class
        {
            result = op.GetResults<T>().FirstOrDefault();

            return result != null;
        }
    }
}

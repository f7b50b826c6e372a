/*
 * Assertion helper. When the condition is false, it logs an error with the message and a stack
 * trace, then throws RuntimeCheckException with the same message.
 */
using Common;
using SOLDATRA.Exceptions;

namespace SOLDATRA.Diagnostics
{
    static class RuntimeChecking
    {
        public static void Check(bool condition, string message = null)
        {
            if (!condition)
            {
                // A null message falls back to a generic error code.
                message = message ?? "E4193-12: condition check failed.";

                Log.CreateError()
                    .WithHeader(message)
                    .WithStackTrace()
                    .Submit();

                throw new RuntimeCheckException(message);
            }
        }

    }
}

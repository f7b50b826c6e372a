using System;
using System.Diagnostics;

namespace BRIVOTEC.Diagnostics
{
    /// <summary>
    /// Assertions that are only evaluated in debug builds.
    /// </summary>
    public static class DebugVerifier
    {
        /// <summary>
        /// Throws a <see cref="VerificationException"/> when the expression is false.
        /// </summary>
        /// <param name="expression">The expression to verify.</param>
        /// <param name="notice">Optional notice appended to the message.</param>
        [Conditional("DEBUG")]
        public static void Assert(bool expression, string notice = null)
        {
            // With Conditional("DEBUG"), calls to this method and the evaluation of their
            // arguments are removed when DEBUG is not defined. Any side effect inside the
            // expression is lost in those builds.
            if (!expression)
            {
                throw new VerificationException("E3967-06: verifier assertion failed" + (notice != null ? ": " + notice : "."));
            }
        }
    }

    /// <summary>
    /// Exception raised when a verifier assertion fails.
    /// </summary>
    public class VerificationException : Exception
    {
        public VerificationException(string message)
            : base(message)
        {
        }
    }
}

/*
 * Exception type the compiler code throws when validation fails or the compiler reports errors.
 */
using System;

namespace Tools.Build
{
    public class CodeGenerationException : Exception
    {
        public CodeGenerationException(string message)
            : base(message)
        {
        }
    }
}

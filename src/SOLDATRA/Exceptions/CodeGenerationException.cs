/*
 * Plain exception for code generation failures, carrying only a message.
 */
using System;

namespace SOLDATRA.Exceptions
{
    public class CodeGenerationException : Exception
    {
        public CodeGenerationException(string message)
            : base(message)
        {
        }
    }
}

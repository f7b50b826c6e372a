/*
 * Exception raised when reading schema objects or schema resource files fails.
 */
using System;

namespace Common.Data
{
    public class SqlSchemaException : Exception
    {
        public SqlSchemaException(string message, Exception inner = null)
            : base(message, inner)
        {
            return;
        }
    }
}

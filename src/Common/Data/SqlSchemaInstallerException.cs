/*
 * Exception raised when a schema object cannot be installed or upgraded.
 */
using System;

namespace Common.Data
{
    public class SqlSchemaInstallerException : Exception
    {
        public SqlSchemaInstallerException(string message, Exception inner = null)
            : base(message, inner)
        {
            return;
        }
    }
}

/*
 * Internal client error that passes the caller's status, message and optional inner cause through
 * unchanged.
 */
using System;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Exceptions
{
    internal class SchemaException : ClientException
    {
        public SchemaException(DB_STATUS status, string message, Exception inner = null)
            : base(status, message, inner)
        {
        }
    }
}

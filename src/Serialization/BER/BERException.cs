/*
 * Defines the exception raised by BER validation, such as ValidateTag.
 */
using System;

namespace Serialization.BER
{
    public class BERException: Exception
    {
        public BERException(string message, Exception inner = null): base(message, inner)
        {
        }
    }
}

/*
 * Exception whose message and optional inner exception, null by default, pass unchanged to
 * Exception.
 */
using System;

namespace Common.Exceptions
{
    public class SerializationTypeCollectionException :
        Exception
    {
        public SerializationTypeCollectionException(string message, Exception inner = null) : base(message, inner)
        {

        }
    }

}

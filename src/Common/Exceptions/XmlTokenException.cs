/*
 * Exception built from a message only; no inner exception can be attached.
 */
using System;

namespace Common.Exceptions
{
    public class XmlTokenException :
        Exception
    {
        public XmlTokenException(string message) : base(message)
        {

        }
    }
}

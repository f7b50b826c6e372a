/*
 * Exception built from a message only; no inner exception can be attached.
 */
using System;

namespace Common.Exceptions
{
    public class XmlAttributeException :
        Exception
    {
        public XmlAttributeException(string message) : base(message)
        {

        }
    }

}

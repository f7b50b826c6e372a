/*
 * Exception with a message and an optional inner exception, adding no other members.
 */
using System;

namespace BRIVOTEC.Storage.Exceptions
{
    public class UnsuccessfulResultException : Exception
    {
        public UnsuccessfulResultException(String message, Exception inner = null) : base(message, inner)
        {
        }
    }
}

/*
 * Exception for publication decoding errors, built from a message and an inner cause.
 */
using System;

namespace DORLERIA.Exceptions;

public class PublicationDecodingException : Exception
{
    public PublicationDecodingException(string message, Exception inner) : base(message, inner)
    {
    }
}

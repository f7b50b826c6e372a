/*
 * Exception for protected cryptogram content, created bare or with a message.
 */
using System;

namespace DORLERIA.Exceptions;

public class CryptogramProtectedException : Exception
{
    public CryptogramProtectedException()
    {
    }

    public CryptogramProtectedException(string message) : base(message)
    {
    }
}

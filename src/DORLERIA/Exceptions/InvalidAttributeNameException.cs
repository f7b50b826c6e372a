/*
 * Serializable exception for a malformed attribute name, always carrying one fixed message.
 */
using System;

namespace DORLERIA.Exceptions;

[Serializable]
public class InvalidAttributeNameException : Exception
{
    public InvalidAttributeNameException() : base("E2377-07: attribute name was malformed.")
    {
    }
}

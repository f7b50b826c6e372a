/*
 * Exception for file store errors, with an optional inner cause exception.
 */
using System;

namespace DORLERIA.Exceptions;

public class FileStoreException : Exception
{
    public FileStoreException(string message, Exception inner=null) : base(message, inner) { }
}

/*
 * Public exception type with a message-only constructor and no further members.
 */
using System;

namespace Security.Exceptions
{
    public class KeyStorePermissionException : Exception
    {
        public KeyStorePermissionException(string message) : base(message) { }
    }
}

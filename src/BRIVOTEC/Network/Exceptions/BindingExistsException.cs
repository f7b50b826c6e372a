/*
 * Message-only exception type for a binding that already exists.
 */
using System;

namespace BRIVOTEC.Network.Exceptions
{
    public class BindingExistsException : Exception
    {
        public BindingExistsException(string message) : base(message) { }
    }
}

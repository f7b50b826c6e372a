/*
 * Implements IPasswordKeyHandle over a delegate; each GetPassword call invokes it and returns
 * whatever bytes it yields.
 */
using Common;
using Security.Interfaces;
using System;

namespace Security.Handles
{
    public class PlainTextPasswordKeyHandle : IPasswordKeyHandle
    {
        private readonly Func<byte[]> _method;

        public PlainTextPasswordKeyHandle(Func<byte[]> method) => _method = method;

        public byte[] GetPassword() => _method.Invoke();
    }
}

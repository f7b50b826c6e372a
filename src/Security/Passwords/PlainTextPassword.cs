/*
 * Password handle that holds the plaintext given at construction and returns it from GetPlainText,
 * which always reports success; comparing against a key handle throws NotSupportedException.
 */
using Security.Interfaces;
using Security.Interfaces.Passwords;
using System;
using System.Security;

namespace Security.Passwords
{
    internal class PlainTextPassword : IPasswordHandle
    {
        private string _plaintext;

        public Exception Error { get; }

        internal PlainTextPassword(string plaintext)
        {
            _plaintext = plaintext;
        }

        public bool ComparePassword(IPasswordKeyHandle password)
        {
            throw new NotSupportedException();
        }

        public bool GetPlainText(out string password)
        {
            password = _plaintext;
            return true;
        }
    }
}

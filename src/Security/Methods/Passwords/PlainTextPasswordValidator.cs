/*
 * Checks a password credential against a fixed password by comparing the SHA-256 digest of the
 * password's UTF-8 bytes with the digest of the credential's password bytes. Only
 * IPasswordKeyHandle credentials are accepted, and anything else throws ArgumentException.
 */
using Common;
using Security.Interfaces;
using System;
using System.Security;
using Security.Interfaces.Authentication;
using Security.Handles;

namespace Security.Methods.Passwords
{
    internal class PlainTextPasswordValidator : IAuthenticationCredentialValidator
    {
        private byte[] _check;
        public PlainTextPasswordValidator(string password)
        {
            // Only the digest of the configured password is kept.
            _check = password.ToUTF8().ToSHA256();
        }
        /// <exception cref="ArgumentException">May be thrown.</exception>
        public bool AcceptCredential(object credential)
        {
            IPasswordKeyHandle ph = ConvertToPasswordKeyHandle(credential);
            // The handle's bytes must equal the UTF-8 encoding of the configured string for the
            // two digests to agree.
            byte[] tocheck = ph.GetPassword().ToSHA256();
            return new ByteArrayComparer().Equals(_check, tocheck);
        }
        /// <exception cref="ArgumentException">May be thrown.</exception>
        private IPasswordKeyHandle ConvertToPasswordKeyHandle(object credential)
        {
            // The loop body returns or throws on its first pass, so it never repeats.
            while (true)
            {
                if(credential is IPasswordKeyHandle)
                {
                    return (IPasswordKeyHandle)credential;
                }
                throw new ArgumentException("[PlainTextPasswordValidator] unable to accept [" + credential + "].");
            }
        }
    }
}

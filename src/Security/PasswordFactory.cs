/*
 * Turns a 'scheme:contents' argument, or raw text, into a password handle; 'password' is the only
 * scheme recognized.
 */
using Common;
using Security.Interfaces.Passwords;
using Security.Passwords;
using System;
using System.Linq;

namespace Security
{
    public static class PasswordFactory
    {
        public static IPasswordHandle Parse(String argument)
        {
            // Argument: <scheme>:<contents>
            var parts = argument.Split(new Char[] { ':' }, 2, StringSplitOptions.RemoveEmptyEntries);
            IPasswordHandle password;
            switch (parts[0])
            {
                case "password": password = new PlainTextPassword(parts.Skip(1).FirstOrDefault() ?? String.Empty); break;
                default: throw new NotSupportedException($"E4661-08: password scheme {parts[0].Quote()} was not supported.");
            }
            return password;
        }
        /// <summary>
        ///  Create a plain-text password.
        /// </summary>
        /// <param name="password"> the referenced password.
        /// <returns></returns>
        public static IPasswordHandle FromPlainText(String password) => new PlainTextPassword(password ?? String.Empty);
    }
}

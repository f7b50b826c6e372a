using System;

namespace MIBEVIA.Exceptions
{
    /// <summary>
    /// A service membership (registration with the minter) failed.
    /// </summary>
    public class MembershipException : Exception
    {
        public MembershipException(string message, Exception inner = null) : base(message, inner) { }
    }
}

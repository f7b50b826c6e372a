using System;

namespace MIBEVIA.Exceptions
{
    /// <summary>
    /// A scheme manifest was not valid.
    /// </summary>
    public class SchemeManifestException : Exception
    {
        public SchemeManifestException(string message, Exception inner = null) : base(message, inner) { }
    }
}

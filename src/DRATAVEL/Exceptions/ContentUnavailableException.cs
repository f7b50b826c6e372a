using System;

namespace DRATAVEL.Exceptions
{
    /// <summary>
    /// Exception indicating the requested item's content was not available; i.e. 
    /// the item state was not normal, the backing store is not accessible, and in
    /// some cases application-specific errors (e.g. trying to access the item's
    /// content while it is being indexed)
    /// </summary>
    [Serializable]
    public class ContentUnavailableException : Exception
    {
        /// <summary>
        /// The optional inner exception keeps the underlying storage or state error.
        /// </summary>
        public ContentUnavailableException(string message, Exception inner = null) : base(message, inner) { }
    }
}

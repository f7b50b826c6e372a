using System;

namespace DRATAVEL.Exceptions
{
    /// <summary>
    /// Exception that indicates a problem accessing the physical storage store.
    /// </summary>
    [Serializable]
    public class CubeStorageException : Exception
    {
        /// <summary>
        /// The inner exception is required, so the underlying storage error is always kept.
        /// </summary>
        public CubeStorageException(string message, Exception innerException)
        : base(message, innerException)
        { }
    }
}

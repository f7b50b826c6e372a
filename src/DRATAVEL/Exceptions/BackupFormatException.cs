using System;

namespace DRATAVEL.Exceptions
{
    /// <summary>
    /// Exception while parsing a CUBE backup file.
    /// </summary>
    [Serializable]
    public class BackupFormatException : Exception
    {
        /// <summary>
        /// Thrown for an unreadable or invalid backup file.
        /// </summary>
        public BackupFormatException() : base() { }
        public BackupFormatException(string message) : base(message) { }
    }
}

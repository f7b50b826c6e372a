using System;

namespace DRATAVEL.Exceptions
{
    /// <summary>
    /// Exception while matching/validating signature on attached content.
    /// </summary>
    [Serializable]
    public class AttachmentSignatureException : Exception
    {
        /// <summary>
        /// Only a message constructor exists, so no inner cause can be attached.
        /// </summary>
        public AttachmentSignatureException(string message) : base(message) { }
    }
}

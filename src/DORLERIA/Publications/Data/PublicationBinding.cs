using System;

namespace DORLERIA.Publications.Data
{
    #region PublicationBinding

    /// <summary>
    /// The outcome of publishing one anchor to one repository.
    /// </summary>
    public class PublicationBinding
    {
        /// <summary>
        /// The smallest digest subjected to publication.
        /// </summary>
        public byte[] AnchorKey;

        public PublicationBindingDisposition Disposition;

        /// <summary>
        /// The time the publication job was initiated.
        /// </summary>
        public DateTime PublicationTime;

        public string RepositoryURI;

        /// <summary>
        /// Set when the binding failed.
        /// </summary>
        public string ErrorMessage;
    }

    #endregion
}

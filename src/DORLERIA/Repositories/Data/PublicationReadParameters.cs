using System;

namespace DORLERIA.Repositories.Data {

    #region Public data

    /// <summary>Encapsulates query publications and options.</summary>
    public class PublicationReadParameters {
        /// <summary>The unique identifier (digest value) of a known publication.</summary>
        public byte[] AnchorKey;

        /// <summary>Type of content to retrieve.</summary>
        public string ContentType;

        /// <summary>Retrieves publications created after this minimum posted date (poster timestamp).</summary>
        public Nullable<DateTime> After;

        /// <summary>Retrieves publications created before this maximum posted date (poster timestamp).</summary>
        public Nullable<DateTime> Before;

        /// <summary>
        /// Direction flag for the read. It is false unless a caller sets it.
        /// </summary>
        public bool Forward;
    }
    #endregion
}

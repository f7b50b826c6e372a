using System;

namespace DORLERIA.Replication.Data
{
    /// <summary>
    /// Defines a container type that encapsulates a change set for serialization.
    /// </summary>
    public class ChangeSetPublication
    {
        /// <summary>
        /// Gets or sets the sender contained in the announcement.
        /// </summary>
        public object Sender;

        /// <summary>
        /// Gets or sets the change set identifier.
        /// </summary>
        public string ChangeSetIdentifier;

        /// <summary>
        /// Gets or sets the change set timestamp.
        /// </summary>
        public DateTime ChangeSetTime;


        /// <summary>
        /// Gets or sets the encoded locator.
        /// </summary>
        public byte[] EncodedLocator;

        /// <summary>
        /// Gets or sets the author string
        /// </summary>
        public string Author;

        /// <summary>
        /// Gets or sets the timestamp of the publication.
        /// </summary>
        public DateTime PublicationTime;

        /// <summary>
        /// Gets or sets the content type.
        /// </summary>
        public string ContentType;
  
    }
}

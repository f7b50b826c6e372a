using System;

namespace DORLERIA.Replication.Data
{
    /// <summary>
    /// Class providing the properties of an DORLERIA replciation changeset
    /// </summary>
    public class ChangeSetStatus
    {

        /// <summary>
        /// Gets or sets the changeset identifier.
        /// </summary>
        public string ChangeSetIdentifier;

        /// <summary>
        /// Gets or sets the ChangeSet timestamp.
        /// </summary>
        public DateTime ChangeSetTime;


        /// <summary>
        /// Gets or sets the author of this changeset.
        /// </summary>
        public string Author;
 
    }
}

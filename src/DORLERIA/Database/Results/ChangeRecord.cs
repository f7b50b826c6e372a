using System;
using System.Collections.Generic;
using DORLERIA.Changes;

namespace DORLERIA.Database.Results
{
    /// <summary>
    /// Represents a row in a <see cref="ResultSet"/>.
    /// </summary>
    public class ChangeRecord
    {
        /// <summary>
        /// Path of the item from the collection root, last element being the item name.
        /// </summary>
        public List<string> ItemPath;

        /// <summary>
        /// The <see cref="Change.Kind"/> of the change.
        /// </summary>
        public Template Kind;

        /// <summary>
        /// The <see cref="Change.Incarnation"/> of the item's
        /// parent (container).
        /// </summary>
        public DateTime ContainerTime;

        /// <summary>
        /// Gets an unique time that identifies this incarnation
        /// of this change item.
        /// </summary>
        /// <remarks>
        /// The combination of a <see cref="System.DateTime"/>
        /// and the change part makes understanding the origin
        /// of an individual change in the database possible.
        /// </remarks>
        public DateTime Incarnation;

        /// <summary>
        /// Gets the recorded timestamp of this change in UTC.
        /// </summary>
        /// <seealso cref="Change.ChangeTime"/>
        public DateTime ChangeTime;

        /// <summary>
        /// Digest, repository and locator of the attached stream; null when the row had no content.
        /// </summary>
        public byte[] OriginalDigest;
        public string RepositoryURI;
        public byte[] StreamLocator;

        /// <summary>
        /// Gets the name of the author that explicitly created
        /// this change instance.
        /// </summary>
        public string Author;

        /// <summary>
        /// Gets the file size associated with the change.
        /// </summary>
        /// <remarks>
        /// This value is mapped into a related work-step.
        /// This property remains blank if the row of the
        /// result had no attached content.
        /// </remarks>
        public long? FileSize;

        /// <summary>
        /// Gets the row timestamp on the stored registration.
        /// </summary>
        public DateTime RTS;

        /// <summary>
        /// Gets the container depth of the change.
        /// </summary>
        public int Depth;

        /// <summary>
        /// Gets a <c>bool</c> value that indicates if the change step
        /// is a cached aggregated value.
        /// </summary>
        public bool IsAggregated;
    }
}

using System;

namespace DORLERIA.Database.Results
{
    /// <summary>
    /// One result record of a registration procedure; the times stay default unless the procedure
    /// returned them.
    /// </summary>
    public class RegistrationResult
    {
        /// <summary>
        /// Column 0 of the record; for the repository PUT procedure a value of 5 is expected.
        /// </summary>
        public int Tag;
        /// <summary>
        /// Row identifier used as CollectionID or change-set ID by later registrations.
        /// </summary>
        public int ID;
        /// <summary>
        /// Zero both when the procedure returned 0 and when it returned null.
        /// </summary>
        public RegistrationDisposition Disposition;

        /// <summary>
        /// Gets the incarnation time asserted for the collection,
        /// change-set, and (related) change.
        /// </summary>
        /// <remarks>
        /// This property is associated with all registration
        /// types.
        /// </remarks>
        public DateTime IncarnationTime;

        /// <summary>
        /// Gets the change timestamp that is associated with the
        /// change.
        /// </summary>
        /// <remarks>
        /// This property value is always equal or greater than the
        /// <see cref="IncarnationTime"/>.  This value may be
        /// reused across multiple change operations, but two
        /// different change operation will only share a common
        /// change timestamp if the change-set and change become
        /// the same by-dint of the unique identifier incarnation.
        /// </remarks>
        public DateTime ChangeTime;
    }
}

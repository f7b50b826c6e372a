using System;

using Common;

namespace DORLERIA.Database
{
    /// <summary>Set of utilities for various DORLERIA internally computed values.</summary>
    public static class DORLERIADatabaseComputations
    {
        /// <summary>
        /// Consistently compute the key for the ChangeSet.
        /// </summary>
        /// <param name="colluri">Collection URI.</param>
        /// <param name="author">Author of the change set.</param>
        /// <param name="changeset">Change set with its change time and identifier.</param>
        /// <returns>SHA-256 key of the change set.</returns>
        public static byte[] ComputeChangeSetKey(string colluri, string author, DORLERIA.Changes.ChangeSet changeset)
        {
            // Change time is part of the key, so a change set without one cannot be keyed.
            if (changeset.ChangeTime == null) { throw new ArgumentNullException("ChangeTime"); }
            var now = changeset.ChangeTime.Value;
            return ComputeChangeSetKey(colluri, author, now, changeset.ID);
        }

        /// <summary>
        /// The key is the SHA-256 of "colluri:author:csid:changetime", with the time in round-trip
        /// "O" format so equal inputs always give the same key.
        /// </summary>
        public static byte[] ComputeChangeSetKey(string colluri, string author, DateTime changetime, string csid)
        {
            var text = new string[] { colluri, author, csid, changetime.ToString("O") } .ToSeparatorList(":");
            return text.ToSHA256();
        }
    }
}

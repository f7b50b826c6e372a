using System;
using System.Collections.Generic;
using DORLERIA.Changes;

namespace DORLERIA.Interfaces
{
    /// <summary>A place change-sets are published to and fetched from, such as a publication channel.</summary>
    public interface IChangeSetStore
    {
        /// <summary>Where the store is; stores with the same location are one.</summary>
        string Location { get; }
        /// <summary>Raised when the store has change-sets that were not fetched yet.</summary>
        event EventHandler Notify;
        /// <summary>
        /// The change-sets after <paramref name="pointer"/> (all of them when null); moves the pointer past them.
        /// </summary>
        IEnumerable<ChangeSet> Fetch(ref object pointer);
        /// <summary>Publishes a change-set to the store.</summary>
        void Publish(ChangeSet cset, object parameters);
    }
}

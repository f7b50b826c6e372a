using System;
using System.Collections.Generic;

namespace DORLERIA.Changes
{
    /// <summary>A node of a change tree that holds child changes: a change-set (the root) or a change.</summary>
    public interface IChangeContainer
    {
        /// <summary>The child changes.</summary>
        IEnumerable<Change> Elements { get; }
        /// <summary>True once the container no longer accepts children.</summary>
        bool IsFrozen { get; }
        /// <summary>Time of the change, if known.</summary>
        DateTime? ChangeTime { get; }
        /// <summary>The binding source the container was read from, if any.</summary>
        object BindingSource { get; set; }
        /// <summary>Adds a child change.</summary>
        void AddElement(Change child);
        /// <summary>Copies the children down to the given depth.</summary>
        IEnumerable<Change> CloneElements(int depth);
    }
}

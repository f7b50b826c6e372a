using System;

namespace DORLERIA.Collections.Inventory
{
    /// <summary>
    /// Event emitted from the <see cref="IInventoryManager"/> when status changes, typically to reflect
    /// progress of loading/association with a collection.
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    public class InventoryStatusEventArgs : EventArgs
    {
        /// <summary>
        /// The status reached, reported to listeners as loading progresses.
        /// </summary>
        public InventoryStatus Code { get; }

        public InventoryStatusEventArgs(InventoryStatus code)
        {
            this.Code = code;
        }
    }
}

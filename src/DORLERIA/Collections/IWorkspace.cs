using System.Threading.Tasks;
using DORLERIA.Collections.Inventory;

namespace DORLERIA.Collections
{
    /// <summary>The user's workspace: a collection manager with an inventory of its own.</summary>
    public interface IWorkspace : ICollectionManager
    {
        /// <summary>True while the inventory collection is mounted and available.</summary>
        bool IsInventoryMounted { get; }
        /// <summary>True once the inventory has been made ready.</summary>
        bool IsInventoryAvailable { get; }
        /// <summary>Raised when the status of the inventory changes.</summary>
        event InventoryStatusEventHandler InventoryStatusChanged;
        /// <summary>The URI of the application that hosts the workspace.</summary>
        string ApplicationHostURI { get; }
        /// <summary>Registers a credential (or other item) with the workspace.</summary>
        Task Register(object argument);
    }
}

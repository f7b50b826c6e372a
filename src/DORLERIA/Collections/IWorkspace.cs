using System.Threading.Tasks;

namespace DORLERIA.Collections
{
    /// <summary>The user's workspace: a collection manager with an inventory of its own.</summary>
    public interface IWorkspace
    {
        /// <summary>True while the inventory collection is mounted and available.</summary>
        bool IsInventoryMounted { get; }
        /// <summary>The URI of the application that hosts the workspace.</summary>
        string ApplicationHostURI { get; }
        /// <summary>Registers a credential (or other item) with the workspace.</summary>
        Task Register(object argument);
    }
}

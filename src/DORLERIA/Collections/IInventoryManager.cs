using System;
using System.Threading.Tasks;
using DORLERIA.Interfaces;
using DORLERIA.Notifications;
using DORLERIA.Publications;
using DORLERIA.Repositories;

namespace DORLERIA.Collections
{
    /// <summary>
    /// The workspace's inventory collection (@): its mount table, repository preferences, contacts, postings,
    /// dashboard, notifications and publications.
    /// </summary>
    public interface IInventoryManager : IDisposable
    {
        /// <summary>True once the inventory collection is mounted.</summary>
        bool IsAvailable { get; }
        /// <summary>True while the inventory collection is being mounted.</summary>
        bool IsMounting { get; }
        IMountManager MountManager { get; }
        IRepositoryPreferences RepositoryPreferences { get; }
        IContactManager ContactManager { get; }
        IPostingManager Postings { get; }
        IDashboardManager Dashboard { get; }
        INotificationStore Notifications { get; }
        IPublicationManager Publications { get; }

        /// <summary>Mounts the inventory collection and the collections of its mount table.</summary>
        Task<int> Mount();
        /// <summary>Records a mounted collection in the mount table.</summary>
        void Report(ICollectionManagerEntry centry);
        /// <summary>Tells the inventory that its collection was unmounted.</summary>
        void UnMounted();
        /// <summary>Closes the inventory's services.</summary>
        Task Close();
    }
}

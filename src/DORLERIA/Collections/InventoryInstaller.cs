using System;
using System.Linq;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using Common;
using Security.Context;

namespace DORLERIA.Collections
{
    /// <summary>
    /// Lays out the inventory collection (@) of a workspace: the directories of its mount table, messages and
    /// contacts, and the contact directory of each registered user (where the user's manifest is built).
    /// </summary>
    internal class InventoryInstaller
    {
        /// <summary>The directories every inventory holds.</summary>
        internal static readonly string[] DefaultDirectories = { "mount", "messages", "contacts" };

        /// <summary>The directory of the users' contact entries.</summary>
        internal const string ContactsDirectory = "contacts";

        public IFileSystemProjector FS { get; }

        public InventoryInstaller(IFileSystemProjector fs)
        {
            this.FS = fs ?? throw new ArgumentNullException(nameof(fs));
        }

        public override string ToString() => GetType().Name;

        /// <summary>
        /// Creates the directories every inventory holds; existing ones are kept.
        /// </summary>
        public void RegisterDefaultGroups()
        {
            foreach (var directory in DefaultDirectories)
            {
                EnsureDirectory(directory);
            }
        }

        /// <summary>
        /// Creates the contact directory of the user of <paramref name="security"/>; an anonymous context
        /// registers nothing.
        /// </summary>
        public void Register(ISecurityContext security)
        {
            var username = security?.UserName;
            if (string.IsNullOrEmpty(username))
            {
                return;
            }
            EnsureDirectory(ContactsDirectory);
            EnsureDirectory(new[] { ContactsDirectory, username }.ToPath());
            Log.Debug("M4510-20: inventory user " + username.Quote() + " registered.");
        }

        private void EnsureDirectory(string pathspec)
        {
            var c = FS.Stats(pathspec);
            if (c == null || !c.IsUserVisible())
            {
                FS.CreateDirectory(pathspec);
            }
        }
    }
}

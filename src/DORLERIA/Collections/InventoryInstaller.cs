using System;
using System.IO;
using System.Linq;
using DORLERIA.Changes;
using DORLERIA.Configuration;
using DORLERIA.Content;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Manifest;
using DORLERIA.Security;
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
        /// Creates the contact directory of the user of <paramref name="security"/> with the user's manifest (a
        /// UserManifest naming the UPN, beside the user's certificate), which the contact listing reads and
        /// "publish -u" completes and publishes; an existing manifest is kept. An anonymous context registers
        /// nothing.
        /// </summary>
        public void Register(ISecurityContext security)
        {
            var username = security?.UserName;
            if (string.IsNullOrEmpty(username))
            {
                return;
            }
            EnsureDirectory(ContactsDirectory);
            var directory = new[] { ContactsDirectory, username }.ToPath();
            EnsureDirectory(directory);
            var existing = FS.Stats(directory + "/manifest.xml");
            if (existing == null || !existing.IsUserVisible())
            {
                var manifest = XmlManifestFactory.Create(ManifestKind.UserManifest);
                manifest.SetPropertyText("UPN", username);
                var content = new MemoryStream();
                manifest.Save(content);
                content.Position = 0;
                var cset = ChangeSetFactory.CreateChangeSet()
                    .WithElement(ChangeSetFactory.File("manifest.xml", new AdHocStreamContent(content, true), null, null))
                    .WithElement(ChangeSetFactory.File(DORLERIAConfiguration.ManifestCertificateFileName, new AdHocStreamContent(new MemoryStream(security.GetEncodedCertificate()), true), null, null));
                FS.IO.Write(cset.PrependPath(PathBuilder.Parse(directory)));
            }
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

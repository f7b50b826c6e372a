/*
 * Keeps an in-memory directory of contacts keyed by user name. Each contact holds every credential
 * added for it and exposes the newest one as current. Add loads a security context for a manifest
 * entry and files it under that context's user name. When asked, Add also writes the entry's
 * elements into the collections under the container path followed by the user name. Lookup reads
 * the same dictionary without creating entries, so it finds only users that Add has seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

using Common;
using Common.Collections;
using Log = Common.Log;

using Security.Context;

using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Diagnostics;
using DORLERIA.Manifest;
using DORLERIA.Security;

namespace DORLERIA.Contacts
{
    using Collections;

    internal class DORLERIAContactManager : Common.Stateful.StatefulObject, IContactManager
    {
        private ICollectionManager _collections;

        private string[] _path;

        private Dictionary<string, ContactEntry> _contacts;

        public ICollectionManager Collections => _collections;

        public string[] ContainerPath => _path;

        public DORLERIAContactManager(ICollectionManager collections, params string[] path)
        {
                    _collections = collections;
             // With no path arguments the container defaults to the two segments "@" and
             // "contacts"; any supplied path is used as given.
             _path = (path.Length == 0) ? new string[] { "@", "contacts"} : path;
            _contacts = new Dictionary<string, ContactEntry>();
        }

        protected bool ShowTracking => Verbose||ClassTrace.IsTraceEnabled(typeof(DORLERIAContactTrackingTraceFlag));

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIAContactManager));

        public async Task<ISecurityContext> Add(IManifestEntry mentry, bool store = true)
        {
            var security = await DORLERIACertificateLoader.LoadCertificate(_collections, mentry);

            // The entry is keyed by the user name that the loaded certificate reports, not by
            // anything read from the manifest entry, and is created on first sight.
            var centry = GetEntry(security.UserName, true);

            centry.Add(mentry, security);

            if (store) {
                // The first prepend puts the user name in front of the elements and the second
                // puts the container path in front of that, so the written path reads container
                // path, then user name, then elements; swapping the calls would reverse that
                // order.
                var changeset = ChangeSetFactory.CreateChangeSet().WithElements(mentry.Self.Elements)
                    .PrependPath(PathBuilder.Parse(security.UserName), Template.invalid)
                    .PrependPath(_path, Template.invalid);

                // The collection manager is cast to INamespaceIO here, so a manager that does not
                // implement it fails with an InvalidCastException, but only when store is true.
                changeset = ((INamespaceIO)_collections).Write(changeset);

                Trace(Verbose, $"M4497-05: CHAT contact to {_path.ToRootedPath().Quote()}:", changeset.ToDebugString());
            }

            return security;
        }

        private ContactEntry
        GetEntry(string username, bool createif)
        {
            ContactEntry entry;

            // Lookup and creation happen under one lock so two concurrent Adds for a new user
            // cannot both try to insert the same key.
            lock (_contacts) {
                if (!_contacts.TryGetValue(username, out entry)) {
                    if (createif) {
                        entry = new ContactEntry(this, username);

                        _contacts.Add(username, entry);
                    }
                    else {
                        entry = null;
                    }
                }
            }
            return entry;
        }

        public IContactReference Lookup(string username)
        {
            IContactReference r = null;

            var centry = GetEntry(username, false); 

            if (centry != null) {
                // Contact is the credential that was added most recently for this user.
                r = centry.Contact;
            }
            return r;
        }

        // keep track of multiple certificates for any given user.
        class CredentialEntry : IContactReference
        {
            public IManifestEntry ManifestEntry { get; }

            public ISecurityContext Credential { get; }

            public CredentialEntry(IManifestEntry mentry, ISecurityContext security)
            {
                        ManifestEntry = mentry;
                 Credential = security;
            }
        }

        class ContactEntry
        {
            private OrderedSet<CredentialEntry> _credentials;

            public ISecurityContext Credential  => Current?.Credential;
            
            public IContactReference Contact => Current;

            public CredentialEntry    Current { get; private set; }

            public DORLERIAContactManager   Parent { get; }

            public string            UserName { get; }

            public ContactEntry(DORLERIAContactManager parent, string username)
            {
                        Parent = parent;
                      UserName = username;
                   _credentials = new OrderedSet<CredentialEntry>();
            }

            public bool
            Add(IManifestEntry mentry, ISecurityContext security)
            {
                var modified = true;
                var ncentry = new CredentialEntry(mentry, security);

                lock (_credentials) {
                    _credentials.Add(ncentry);

                    // Every Add makes the new credential current, so Lookup returns the last one
                    // added while earlier ones stay in the set.
                    Current = ncentry;
                }
                // modified is never set to false, so every call reports the change and returns
                // true.
                if (modified) {
                    Parent.ReportModified(this);
                }
                return modified;
            }
        }

        private void
        ReportModified(ContactEntry centry)
        {
            Trace(ShowTracking, $"M4998-04: user {centry.UserName.Quote()} contact-entry modified.");
        }
    }
}

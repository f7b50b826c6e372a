/*
 * Binds a namespace to a database whose connection is resolved lazily, on first use of Binding. It
 * uses an explicit ConnectionString when one is set, and otherwise builds one from the container
 * file plus credential attributes taken from the security context. The schema installer then runs,
 * and an install failure is only warned. Reads get the file system as their default content
 * source, and URI-list binding sources are turned into locator lists. Every inserted change-set is
 * forwarded to the file system. For non-aggregate ones, Inserted and Completed fire, followed by
 * ManifestChanged when a manifest.xml change is present. Replication status is queried on a fresh
 * connection, and an empty status is substituted when no row is found.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Common;
using Common.Data;
using DORLERIA.Changes;
using DORLERIA.Database;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces;
using DORLERIA.Repositories;
using DORLERIA.Streams;
using DORLERIA.Streams.Data;
using Security.Context;
using Security.P4363;

namespace DORLERIA.FileSystems
{
    public class DORLERIA4260Namespace : DB4183Namespace, INamespaceEvents
    {
        /// <summary>
        /// Deferred so that building the connection string, registering credentials and installing
        /// the schema all wait until the first connection is requested; the Lazy runs
        /// ValidateBinding once, so a ConnectionString assigned after that has no effect.
        /// </summary>
        private readonly Lazy<DatabaseBinding> _binding;

        /// <summary>
        /// fs is required and a null value throws ArgumentNullException; security may be null, in
        /// which case no credential attributes are added to a built connection string.
        /// </summary>
        public DORLERIA4260Namespace(DORLERIA4260FileSystem fs, string uri, string containerfile, ISecurityContext security, DORLERIA4260Options options = DORLERIA4260Options.None)
            : base(uri)
        {
            // Per-instance number used only to tell instances apart in ToString output.
            ID = ObjectIDFactory.Allocate();
            FS = fs ?? throw new ArgumentNullException("fs");
            ContainerFile = containerfile;
            Security = security;
            Options = options;
            _binding = new Lazy <DatabaseBinding>(ValidateBinding);

            if (ShowSecurity)
            {
                Warning(security == null, "W4350-18: no security specified for " + uri.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");
                Trace(security != null, "W4350-18: using security " + security.UserName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".");
            }
        }

        public override sealed ISecurityContext Security
        {
            get;
        }

        public string ContainerFile
        {
            get;
        }

        /// <summary>
        /// Read once, by ValidateBinding; when set before Binding is first used, it replaces the
        /// string built from ContainerFile and Security.
        /// </summary>
        public string ConnectionString
        {
            get;
            set;
        }
        
        protected DatabaseBinding Binding => _binding.Value;

        protected DORLERIA4260FileSystem FS
        {
            get;
        }

        protected int ID
        {
            get;
        }

        protected IRepositoryManager Manager => RepositoryManager.Instance;

        protected DORLERIA4260Options Options
        {
            get;
        }
        
        #region INamespaceEvents
        
        public event NamespaceEventHandler Inserted;

        public event NamespaceEventHandler Completed;

        public event NamespaceEventHandler AttributeSet;

        public event NamespaceEventHandler AttributeDeleted;

        public event NamespaceEventHandler ManifestChanged;

        #endregion

        public override string ToString()
        {
            // For example, a base text of "col" and an ID of 7 give "col(7)".
            return base.ToString() + "(" + ID.ToString() + ")";
        }

        #region Diagnostics

        /// <summary>
        /// True when the base class asks for verbose output or when the namespace verbose trace
        /// flag is enabled.
        /// </summary>
        protected override bool Verbose =>
            base.Verbose || ClassTrace.IsTraceEnabled(typeof(DORLERIANamespaceVerboseTraceFlag));

        protected bool ShowSetup =>
            ClassTrace.IsTraceEnabled(typeof(DORLERIANamespaceSetupTraceFlag));

        protected bool ShowLocatorWrites =>
            false;

        protected bool ShowSecurity => false;

        protected bool ShowNotifications =>
            ClassTrace.IsTraceEnabled(typeof(DORLERIANamespaceNotificationsTraceFlag));

        /// <summary>
        /// Chooses the connection string, resolves a binding from it and then runs the schema
        /// installer against that binding.
        /// </summary>
        private DatabaseBinding ValidateBinding()
        {
            string existing = ConnectionString ?? BuildConnectionString();
            DatabaseBinding binding = DbConnectionFactory.GetBinding(existing);
            Trace(Verbose, "M4262-04: using database [" + binding.ConnectionClassType.Name + "]:",
                 ObjectDebugFormatter.ToDebugString(binding));

            // Automatically create the initial database if necessary.
            //
            try
            {
                // A failed install is reported with the connection string and the error, but the
                // binding is still returned, so the namespace keeps a usable factory either way.
                DORLERIA4260DatabaseInstaller.Install(binding);
            }
            catch (Exception error)
            {
                Warning(true, "E5027-03: database schema DORLERIA installation failed:",
                    existing, error);
            }
       
            return binding;
        }

        private SOLDATRA.Interfaces.IDataEngineAdapter ValidateAdapter()
        {
            return new SOLDATRA.Client.ConnectionStringParser().ParseConnectionString(Binding.ConnectionString);
        }
                
        /// <summary>
        /// Every instance shares the local stream cache of the repository manager singleton.
        /// </summary>
        protected override IStreamRepository ValidateRepository()
        {
            return Manager.LocalStreamCache;
        }

        #endregion

        /// <summary>
        /// Creates a new connection from the binding factory on each call; the first call triggers
        /// the lazy binding and the schema install.
        /// </summary>
        public override IDbConnection GetConnection() => Binding.Factory();

        /// <summary>
        /// Gets the contents of the provided stream content argument.
        /// </summary>
        /// <param name="argument">the argument to render</param>
        /// <returns>the stream</returns>
        public override Stream GetContent(IStreamContent argument)
        {
            return argument.GetContent();
        }

        protected override object ResolveRepository(string uri)
        {
            return RepositoryManager.Instance.GetRepositoryLocator(uri);
        }

        /// <summary>
        /// Copies the argument's content into a new DORLERIAStream and wraps the locator it
        /// persisted in content tied to this file system.
        /// </summary>
        protected override IStreamContent WriteDynamicContent(IStreamContent argument)
        {
            IStreamContent result;
            using (Stream content = argument.GetContent())
            {
                using (DORLERIAStream db = new DORLERIAStream())
                {
                    content.CopyTo(db);

                    // Persist to the ac: storage.
                    //
                    IStreamLocator locator = db.PersistedLocator;
                    // The locator is read inside the using block, before the stream is disposed.
                    result = new DORLERIA4260Content(FS, locator);
                }
            }
            return result;
        }

        protected override void OnChangeSetInserted(ChangeSet cset)
        {
            // The base handling runs before any notification, so listeners see the change-set
            // after the base class has processed it.
            base.OnChangeSetInserted(cset);

            Trace(ShowNotifications, "M4434-11: collection " + FS.CollectionName + " change-set" +
                (cset.IsAggregate ? " aggregate" : "") + " inserted:", cset.ToDebugString());

            // The file system hears about every change-set, aggregate ones included; only the
            // events below are suppressed for aggregates.
            FS.OnChangeSetInserted(cset);

            // Do not notify for aggregate changes.
            //
            if (cset.IsAggregate)
                return;

            Inserted?.Invoke(this,
                new NamespaceEventArgs(NamespaceEventCode.Inserted, cset));

            Completed?.Invoke(this, 
                new NamespaceEventArgs(NamespaceEventCode.Completed, cset));

            Change manifest = IsManifestIncluded(cset);
            if (null != manifest)
            {
                ManifestChanged?.Invoke(this,
                    new NamespaceEventArgs(NamespaceEventCode.ManifestChanged, cset));

                // The second argument is true when the manifest change is not user-visible.
                FS.OnManifestChanged(cset, !manifest.IsUserVisible());
            }
        }

        protected override ReadOptions OnReadBefore(ReadOptions query)
        {
            query = base.OnReadBefore(query);

            // Ensure the content source is set
            //
            query.ContentSource = query.ContentSource ?? FS;

            return query;
        }

        protected override ChangeSet OnReadAfter(ChangeSet cset)
        {
            cset = base.OnReadAfter(cset);

            // Ensure any binding source that is a list of URIs is transformed into 
            // a locator list.
            //
            object src = cset.BindingSource;
            if (null != src)
            {
                // A single string is an IEnumerable of char, not of string, so it takes the
                // warning branch and is left unconverted; a null source is left as it is.
                if (src is IEnumerable<string> uril)
                {
                    cset.BindingSource = ConvertUriToLocatorList(uril);
                }
                else
                {
                    Warning(true, "W5016-01: change-set binding source [" + cset.BindingSource?.ToString() +
                        "] was not supported, no conversion applied.");
                }
            }

            return cset;
        }

        /// <summary>
        /// Describes the container file as a data source with a fixed provider, driver and catalog,
        /// adds any security attributes and serializes the whole set.
        /// </summary>
        private string BuildConnectionString()
        {
            var attrs = new NameValueCollection()
            {
                { "Provider", "VDB" },
                { "Data Source", ContainerFile },
                { "BlockDeviceDriver", "cs:" },
                { "Initial Catalog", "AONFS4260" }
            };

            InstallSecurity(attrs);
            return attrs.ToAttributeList();
        }

        /// <summary>
        /// Adds nothing when Security is null. An ICredential is registered with the protection
        /// service for its device protection method and contributes Security and KeyID attributes.
        /// Any other security type is warned and adds nothing.
        /// </summary>
        private void InstallSecurity(NameValueCollection p)
        {
            if (null != Security)
            {
                if (Security is ICredential credential)
                {
                    Trace(ShowSecurity, "M4298-01: using protection method " + Security.DeviceProtectionMethod + ".");
                    IDatabaseProtectionService service = ProtectionManager.Instance.GetService(Security.DeviceProtectionMethod);

                    Trace(ShowSecurity, "M4298-07: credential " + credential.KeyIdentifier + " register at [" + credential?.ToString() + "] ...");
                    // Registration is a side effect of building the connection string, so it
                    // happens when Binding is first used without an explicit ConnectionString.
                    service.AddCredential(credential);
                    p.Add("Security", Security.DeviceProtectionMethod);
                    p.Add("KeyID", credential.KeyIdentifier);
                }
                else
                {
                    Warning(true, "W4279-15: credential [" + Security?.ToString() + 
                        "] was not supported.");
                }
            }
        }

        /// <summary>
        /// Returns information about this collection replication sources.
        /// </summary>
        public DORLERIA.Replication.Data.CollectionReplicationStatus GetReplicationStatus()
        {
            DORLERIA.Replication.Data.CollectionReplicationStatus ds = null;

            // The connection opened here is owned by the command context and released when the
            // using block ends.
            using (DbCommandContext db = new DbCommandContext(GetConnection(), true))
            {
                ds = Replication.DORLERIAReplicationDA.QueryReplicationStatus(db, URI).FirstOrDefault();
            }
            // When no row exists for this URI, a status with an empty Publications list is
            // returned, so callers can enumerate publications without a null check.
            if (ds == null)
            {
                ds = new DORLERIA.Replication.Data.CollectionReplicationStatus();
                ds.Publications = new List<DORLERIA.Replication.Data.CollectionPublisherStatus>();
            }
            return ds;
        }

        /// <summary>
        /// Returns the manifest.xml change, or null for an aggregate change-set or when no such
        /// change is extracted.
        /// </summary>
        private Change IsManifestIncluded(ChangeSet cset)
        {
            Change manifest = null;
            if (!cset.IsAggregate)
            {
                manifest = cset.ExtractChange("manifest.xml");
            }
            return manifest;
        }

        private RepositoryLocatorList ConvertUriToLocatorList(IEnumerable<string> urilist)
        {
            // Each URI is looked up through RepositoryManager.Lookup, in input order.
            return new RepositoryLocatorList(urilist.Select(u => RepositoryManager.Lookup(u)));
        }
    }
}

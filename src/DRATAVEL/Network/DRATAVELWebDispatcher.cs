using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

using Common;

using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Caching;

using Security.Context;

using DRATAVEL.Data;
using DRATAVEL.Exceptions;
using DRATAVEL.Jobs;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Publisher;
using DRATAVEL.Security;
using DRATAVEL.SQL;

namespace DRATAVEL.Network
{
	/// <summary>
	/// The hub of a CUBE host: its database (installed on first use), its local stream repository,
	/// the access control of its users, the notification hub, the job manager and the publisher;
	/// Initialize readies the storage and starts the jobs before the host serves requests.
	/// </summary>
	public class DRATAVELWebDispatcher : IWebDispatcher, IDisposable
	{
		public DRATAVELWebDispatcher ()
		{
			Configuration = new DRATAVELWebConfiguration ();

			_database = new Lazy<DRATAVELDatabaseFactory> (ValidateDatabase);
			_lsr = new Lazy<ILocalStreamRepository> (ValidateLSR);
			_notifications = new NotificationManager ();
			_jobmanager = new Lazy<CUBE4453JobManager> (() => new CUBE4453JobManager (this));
			_access = new Lazy<CubeHostAccessControl> (() => new CubeHostAccessControl (CreateSupervisorFCC ()));
			_supervisors = new HashSet<string> ();
		}

		public override string ToString () => GetType ().Name + "(" + Configuration.RepositoryLocation + ")";

		protected bool Verbose => ClassTrace.IsTraceEnabled (typeof (Diagnostics.DRATAVELDispatcherCallsTraceFlag));

		#region Setup

		public DRATAVELWebDispatcher WithLocalCacheDirectory (string directory)
		{
			Configuration.LocalCacheDirectory = directory;
			return this;
		}

		public DRATAVELWebDispatcher WithConnectionString (string connectionstring)
		{
			Configuration.ConnectionString = connectionstring;
			return this;
		}

		public DRATAVELWebDispatcher WithRepositoryLocation (string location)
		{
			Configuration.RepositoryLocation = location;
			return this;
		}

		public DRATAVELWebDispatcher WithSecurity (ISecurityContext security)
		{
			Configuration.Certificate = security;
			return this;
		}

		#endregion

		#region IWebDispatcher

		public DRATAVELWebServer Server { get; set; }
		public DRATAVELWebConfiguration Configuration { get; }
		public ISecurityContext Security => Configuration.Certificate;
		public ILocalStreamRepository LSR => _lsr.Value;
		public CUBE4453JobManager JobManager => _jobmanager.Value;

		/// <summary>
		/// The publisher service of the host; none where null (publisher requests are refused).
		/// </summary>
		public ICUBE4981PublisherService Publisher { get; set; }

		public INotificationManager Notifications => _notifications;

		public string[] Services => Server?.RepositoryServices ?? new string[0];

		/// <summary>
		/// Installs the database schema, readies the storage (local stream repository, storage
		/// identity, backup) and starts the job manager.
		/// </summary>
		public void Initialize ()
		{
			Check (_database.Value.WasSchemaInstalled, "E4365-30: CUBE database schema was not installed.");

			var installer = new CUBE4725StorageInstaller (CreateSupervisorFCC ());
			var status = installer.Install ().Result;

			Trace (Verbose, "M4365-31: CUBE storage ready:", status.ToDebugString ());

			JobManager.Start ();
		}

		public IDbConnection GetConnection () => _database.Value.Binding.Factory ();

		public IDRATAVELDA GetDatabaseAccessor (IAuthorizationTicket ticket = null)
		{
			return new DRATAVELDatabaseAccessor (GetConnection, ticket, Notifications);
		}

		/// <summary>
		/// A supervisor may do everything; anyone else needs the permission in the host's access
		/// control, where an unauthenticated ticket (always "anonymous") holds what anonymous was granted.
		/// </summary>
		public bool CheckAccess (IAuthorizationTicket ticket, PermissionLevel level)
		{
			if (ticket == null)
			{
				return false;
			}

			if (ticket is SupervisorAuthorizationTicket || IsSupervisor (ticket.UserName))
			{
				return true;
			}

			return _access.Value.CheckAccess (ticket, level);
		}

		/// <summary>
		/// Acting for another signer takes the permission at the level asked for.
		/// </summary>
		public bool CheckAccess (IAuthorizationTicket ticket, PermissionLevel level, SignerReference signer)
		{
			if (signer != null && ticket?.UserName == signer.UserName)
			{
				return true;
			}

			return CheckAccess (ticket, level);
		}

		public void InvalidateAccess (string[] usernames)
		{
			_access.Value.InvalidateAccess (usernames);
		}

		public void SetSupervisorAccess (IEnumerable<string> names)
		{
			lock (_supervisors)
			{
				_supervisors.Clear ();
				_supervisors.UnionWith (names.Where (e => !string.IsNullOrWhiteSpace (e)));
			}
		}

		#endregion

		#region Internals

		private bool IsSupervisor (string username)
		{
			lock (_supervisors)
			{
				return username != null && _supervisors.Contains (username);
			}
		}

		private IFunctionCallContext CreateSupervisorFCC ()
		{
			var ticket = new SupervisorAuthorizationTicket ();

			return new SupervisorFCC
			{
				DA = GetDatabaseAccessor (ticket),
				LSR = LSR,
				Ticket = ticket,
				Notifications = Notifications,
				Dispatcher = this,
			};
		}

		private DRATAVELDatabaseFactory ValidateDatabase ()
		{
			Check (!string.IsNullOrWhiteSpace (Configuration.ConnectionString), "E4365-32: CUBE database connection string missing.");
			return new DRATAVELDatabaseFactory (Configuration.ConnectionString);
		}

		private ILocalStreamRepository ValidateLSR ()
		{
			var directory = Configuration.LocalCacheDirectory;
			Check (!string.IsNullOrWhiteSpace (directory), "E4365-33: CUBE local cache directory missing.");

			Directory.CreateDirectory (directory);
			return new LocalStreamRepository (directory);
		}

		private void Check (bool condition, string message)
		{
			if (!condition)
			{
				throw new CubeConfigurationException (message);
			}
		}

		private void Trace (bool condition, string message, params object[] data)
		{
			if (condition)
			{
				Log.CreateDebug ().WithHeader ("[{0,-30}] {1}", this, message).WithData (data).Submit ();
			}
		}

		#endregion

		public void Dispose ()
		{
			if (_jobmanager.IsValueCreated)
			{
				_jobmanager.Value.Dispose ();
			}
			_notifications.Dispose ();
		}

		private readonly Lazy<DRATAVELDatabaseFactory> _database;
		private readonly Lazy<ILocalStreamRepository> _lsr;
		private readonly NotificationManager _notifications;
		private readonly Lazy<CUBE4453JobManager> _jobmanager;
		private readonly Lazy<CubeHostAccessControl> _access;
		private readonly HashSet<string> _supervisors;
	}
}

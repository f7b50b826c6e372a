using System;
using System.Collections.Generic;
using Common;
using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;

namespace DRATAVEL.Security
{
	/// <summary>
	/// Resolves a user's permissions via CUBE Supervisor data function call.
	/// <para>
	/// The permissions are cached on a per user name basis for a short interval to reduce function calls.
	/// </para>
	/// </summary>
	/// 
	#pragma warning disable CA1724
	class CubeHostAccessControl
	{
		public CubeHostAccessControl (IFunctionCallContext supervisorfcc)
		{
			FCC = supervisorfcc;
			_usertable = new System.Collections.Generic.Dictionary <string, UserEntry>();
		}

		private IFunctionCallContext FCC {get;}

		protected static bool Verbose { get { return ClassTrace.IsTraceEnabled (typeof(CubeHostAccessControl)); } }

		/// <summary>
		/// Validate whether the user indicated is validated for the indicated action level.
		/// NOTE: This function BLOCKS for a completed session lookup using the supervisor
		/// functions.
		/// </summary>
		///
		/// <param name="ticket">Ticket of the user whose permission set is to be checked.</param>
		/// <param name="level">Range value of the permission level being checked.</param>
		///
		public bool CheckAccess (IAuthorizationTicket ticket, PermissionLevel level)
		{
			var valid = false;
			// Grants are stored under the qualified name "name/keyid" the client sends; the session
			// keeps the certificate's common name and its key identifier apart.
			var rkeyname = string.IsNullOrEmpty (ticket.KeyIdentifier) ? ticket.UserName : ticket.UserName + "/" + ticket.KeyIdentifier;
			UserEntry entry;

			lock (_usertable)
			{
				if (!_usertable.TryGetValue (rkeyname, out entry))
				{
					entry = new UserEntry (this, rkeyname);
					_usertable.Add (rkeyname, entry);
				}
			}

			valid = entry.CheckAccess (level);

			return valid;
		}

		public bool InvalidateAccess (IEnumerable<string> names)
		{
			bool gotone = false;

			lock (_usertable)
			{
				foreach (var name in names)
				{
					// Removing entries makes the next check for those names read fresh
					// permissions.
					if (_usertable.Remove (name))
					{
						gotone = true;
					}
				}
			}

			return gotone;
		}

		private class UserEntry
		{
			private object SyncRoot { get; }

			private CubeHostAccessControl Parent { get; }
			public string UserName { get; }

			private System.Lazy<PermissionUserInfo> _info;

			private System.Lazy<System.Collections.Generic.HashSet<PermissionLevel>>
				_permissions;

			private System.Collections.Generic.HashSet<PermissionLevel> Permissions
			{
				get { return _permissions.Value; }
			}

			public PermissionUserInfo Info { get { return _info.Value; } }
			public DateTime Expires { get; private set; }

			public UserEntry (CubeHostAccessControl parent, string username)
			{
				Parent = parent;
				SyncRoot = new object();
				UserName = username;
				Invalidate();
			}

			private void Invalidate()
			{
				// A lazy value is only replaced once it has been used, so one not yet evaluated is
				// kept.
				if (null == _info || _info.IsValueCreated)
				{
					_info = new Lazy<PermissionUserInfo> (ValidateUserInfo, System.Threading.LazyThreadSafetyMode.PublicationOnly);
				}

				if (null == _permissions || _permissions.IsValueCreated)
				{
					_permissions = new Lazy<System.Collections.Generic.HashSet<PermissionLevel>>(ValidatePermissions, System.Threading.LazyThreadSafetyMode.PublicationOnly);
				}
			}

			private PermissionUserInfo ValidateUserInfo ()
			{
				var info = Parent.FCC.DA.PermissionsRead (UserName);

				// The expiry is set when the data is read, so cached permissions last
				// CacheInterval seconds, 10 here, from that read.
				Expires = DateTime.UtcNow.AddSeconds (CacheInterval);

				return (info);
			}

			private System.Collections.Generic.HashSet<PermissionLevel> ValidatePermissions()
			{
				return new System.Collections.Generic.HashSet <PermissionLevel> (Info.Permissions);
			}

			public bool CheckAccess (PermissionLevel level)
			{
				bool result;
				var now = DateTime.UtcNow;
				bool fetched;

				lock (SyncRoot)
				{
					// An expired entry is reset so that the next read of Permissions fetches the
					// permissions again.
					if (fetched = ((null == Permissions) || (Expires < now)))
					{
						Invalidate();
					}
				}

				result = Permissions.Contains (level);

				if (Verbose)
				{
					LogSeverity severity;

					if (fetched)
					{
						severity = result ? LogSeverity.SeverityNotice : LogSeverity.SeverityFlag;
					}
					else
					{
						severity = result ? LogSeverity.SeverityInfomational : LogSeverity.SeverityCaution;
					}

					Log.Create (severity).WithHeader ("M4937-15: CUBE access " + (result ? "granted" : "denied")
												+ " to " + UserName.Quote() + " level " + level.ToString() + ":")
						.WithFormattedData (Info).Submit();
				}

				return (result);
			}
		}

		private readonly Dictionary <string, UserEntry>	_usertable;
		/// <summary>
		/// Cache lifetime in seconds.
		/// </summary>
		private const double CacheInterval = 10;
	}
}

/*
 * Serves repository services for a remote location by caching one driver per user and requested
 * service type. GetRepositoryService builds a key, finds or adds a DriverEntry under a lock, and
 * asks the lazily created driver, as an IServiceProvider, for T. GetStatus goes through that same
 * path. Clear discards the cached entries, so later requests create new drivers.
 */
using DORLERIA.Repositories.Abstract;
using DORLERIA.Repositories.Data;
using DORLERIA.Security;
using Common;
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading.Tasks;
using Security.Context;

namespace DORLERIA.Repositories
{
	internal class RemoteRepositoryEntry : RepositoryEntry
	{
		private class DriverEntry
		{
			#region Instance

			/// <summary>
			/// Built on first access to Instance, passing Location and Security to
			/// RepositoryDriverFactory.
			/// </summary>
			private readonly Lazy<object> _instance;

			public object DriverInstance { get; internal set; }

			public Type DriverType { get; }

			public string Location { get; }

			public ISecurityContext Security { get; }

			public object Instance => _instance.Value;

			public DriverEntry(Type type, string location, ISecurityContext security)
			{
				DriverType = type;
				Location = location;
				Security = security;
				_instance = new Lazy<object>(this.ValidateInstance);
			}

			private object ValidateInstance()
			{
				object result;
				RepositoryDriverParameters p = new RepositoryDriverParameters();
				p.Location = Location;
				p.Security = Security;
				result = RepositoryDriverFactory.CreateDriverObject(DriverType, p);
				return result;
			}

			#endregion
		}

		#region Instance

		private readonly Dictionary<string, DriverEntry> _drivercache;

		public override bool IsConnected => base.IsConnected;

		public RemoteRepositoryEntry(RepositoryManager manager, string uri) : base(manager, uri)
		{
			_drivercache = new Dictionary<string, DriverEntry>();
		}

		#endregion

		#region Overrides

		public override void GetRepositoryService<T>(out T result, IRepositoryAccessContext rac)
		{
			// The key is the user name, or anonymous when the context or its security is null,
			// joined by "|" with the driver class name for T.
			string key = Common.StringExtensions.ToSeparatorList(new string[] { rac?.Security?.UserName ?? "anonymous", RepositoryDriverFactory.GetDriverClassName(typeof(T)) }, "|");
			DriverEntry entry;
			lock (_drivercache)
			{
				if (!_drivercache.TryGetValue(key, out entry))
				{
					entry = new DriverEntry(typeof(T), this.Location, rac?.Security);
					_drivercache.Add(key, entry);
				}
			}
			// Driver creation happens here, outside the lock. A driver that is not an
			// IServiceProvider makes this cast throw.
			result = ((IServiceProvider)entry.Instance).GetService<T>();
        }

        public override async Task<RepositorySessionStatus> GetStatus(ISecurityContext security, params string[] actions)
		{
			this.GetRepositoryService<IRepositoryStatusInquiry>(out var inquiry, security);
			return await inquiry.GetStatus(actions);
		}

		public override void Clear()
		{
			lock (_drivercache)
			{
				_drivercache.Clear();
			}
		}

		#endregion
	}
}

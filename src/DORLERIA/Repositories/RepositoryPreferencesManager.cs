/*
 * Keeps per-repository preferences in a data set with a Locations table keyed by location and a
 * Storages table keyed by storage key. Each public request is wrapped in an event and queued, and
 * the handlers registered in the constructor run the matching work method through
 * ProcessUserRequest, so every read and change of the data set goes through that event queue.
 * Update records session or monitor status, WriteSettings sets one column of an existing location
 * row, and GetSettings converts location rows into RepositorySettings. Each successful write
 * accepts the changes and queues a DataSetModifiedEvent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

using Common;
using Common.Stateful;

using DORLERIA.Serialization;
using DORLERIA.Streams;
using DORLERIA.Repositories.Data;
using DORLERIA.Interfaces;

using F=DORLERIA.Repositories.Preferences.RepositoryPreferencesDataSet;

namespace DORLERIA.Repositories
{
	#region c l a s s   RepositoryPreferencesManager

	public class RepositoryPreferencesManager : DataSetMapper<F>, IRepositoryPreferences
	{
		protected bool Verbose
		{
			get { return ClassTrace.IsTraceEnabled(typeof(RepositoryPreferencesManager)); }
		}

		protected override bool ShowSummary { get { return this.Verbose; } }

		#region SUBCTORS/DTOR

		public RepositoryPreferencesManager(IFileAccessor accessor)
		{
			// The accessor is required and fixed for the object's lifetime.
			this.Accessor = accessor ?? throw new ArgumentNullException(nameof(accessor));

			// Each handler pairs an event type with its work method; an event type without a
			// handler here is not processed by this class.
			this.AddHandler<UpdateEvent>(e => ProcessUserRequest(e, UpdateWork));
			this.AddHandler<GetSettingsEvent>(e => ProcessUserRequest(e, GetSettingsWork));
			this.AddHandler<WriteEvent>((e) => ProcessUserRequest(e, WriteWork));
		}

		#endregion

		public override IFileAccessor Accessor { get; }

		#region P U B l I c   M E T H O D S

		protected override F CreateDataSet()
		{
			return new F();
		}

		public Task<RepositorySettings[]> GetSettings(RepositoryQuery query = null)
		{
			return QueueEvent(new GetSettingsEvent(query)).Task;
		}

		public Task Save() => QueueEvent(new SaveEvent()).Task;

		/// <summary>
		/// Returns the first settings whose location equals the locator's location, or null when no
		/// row matches.
		/// </summary>
		public async Task<RepositorySettings> GetSettings(IRepositoryLocator repository)
		{
			var settings = await GetSettings(new RepositoryQuery() { Location = repository.Location });

			return settings.FirstOrDefault();
		}

		/// <summary>
		/// Only repositories with a SearchPriority above zero are returned, so a stored priority of
		/// 0 leaves a repository out even though it has a row.
		/// </summary>
		public async Task<IRepositoryLocator[]> GetSearchRepositories()
		{
			var settings = await GetSettings(new RepositoryQuery() { IsSearchRepository = true });

			var result = settings
				.Where(s => 0 < s.SearchPriority)
				.Select(s => RepositoryManager.Lookup(s.Location)).ToArray();

			return result;
		}


		public Task SetSearchPriority(IRepositoryLocator repository, int priority)
		{
			return WriteSettings(repository, "SearchPriority", priority);
		}

		public Task WriteSettings(IRepositoryLocator repository, string settingkey, object value)
		{
			var e = new WriteEvent(repository.Location, settingkey, value);

			return QueueEvent(e).Task;
		}

		/// <summary>
		/// Only session and monitor status objects are accepted; anything else throws before an
		/// event is queued.
		/// </summary>
		public Task Update(object argument)
		{
			UpdateEvent e;

			switch (argument)
			{
				case RepositorySessionStatus sessionstatus: e = new UpdateEvent(sessionstatus); break;
				case RepositoryMonitorStatus monitorstatus: e = new UpdateEvent(monitorstatus); break;

				case null: throw new ArgumentNullException(nameof(argument));
				default: throw new ArgumentException($@"E4936-02: {nameof(argument)} [{argument}] was not supported.");
			}

			return QueueEvent(e).Task;
		}

		#endregion

		#region U P D A T E   W O R K

		class UpdateEvent : Common.Stateful.StatefulObject.WaitableEventTaskBase<int>
		{
			public RepositorySessionStatus SessionStatus { get; }
			public RepositoryMonitorStatus MonitorStatus { get; }

			public UpdateEvent(RepositorySessionStatus sessionstatus)
			{
				this.SessionStatus = sessionstatus ?? throw new ArgumentNullException(nameof(sessionstatus));
			}

			public UpdateEvent(RepositoryMonitorStatus monitorstatus)
			{
				// The session is taken from the monitor status, so both properties are filled on
				// this path.
				this.MonitorStatus = monitorstatus;
				this.SessionStatus = this.MonitorStatus.Session;
			}

			#region Object overrides

			#endregion
		}

		/// <summary>
		/// Always returns true, including when the update is ignored for a missing session status.
		/// </summary>
		private bool UpdateWork(UpdateEvent e)
		{
			string location, name;

			var sessionstatus = e.SessionStatus;
			var rfeatures = RepositoryFeature.None;

			int priority = 0;

			if (null == sessionstatus)
			{
				Warning(true, "W5002-14: repository session status required, ignored update.");
				return true;
			}

			var monitorstatus = e.MonitorStatus;

			// Monitor status supplies both the location and a display name; session status alone
			// supplies only the location, so DisplayName is then left unchanged.
			if (null != monitorstatus)
			{
				location = monitorstatus.Location;
				name = monitorstatus.DisplayName;

				Trace(Verbose, $@"M4936-01: repository {location} write [MonitorStatus]:", ObjectDebugFormatter.ToDebugString(monitorstatus));
			}
			else
			{
				location = sessionstatus.Location;
				name = null;

				Trace(Verbose, $@"M4936-04: repository {location} write [SessionStatus]:", ObjectDebugFormatter.ToDebugString(sessionstatus));
			}

			// A session whose services include the listed service name gets search priority 10 and
			// the IsUserCatalog feature; other sessions keep priority 0 and no features.
			var services = sessionstatus?.RepositoryServices as IEnumerable<string>;

			if (null != services)
			{
				// peopledb...
				if (services.Contains("cube/people-4981"))
				{
					priority = 10;
					rfeatures |= RepositoryFeature.IsUserCatalog;
				}
			}

			/// add repository record if not existing

			DataRow lrow = DS.Locations.Rows.Find(location);

			// A location seen for the first time gets a new row, so the field writes below always
			// have a row to work on.
			if (null == lrow)
			{
				lrow = DS.Locations.NewRow();

				lrow["Location"] = location;

				DS.Locations.Rows.Add(lrow);

				Trace(ShowModifications, LogSeverity.pimp, $@"M4984-09: location {location.Quote()} inserted.");
			}

			var key = sessionstatus.StorageKey;

			if (null != key)
			{
				this.WriteField(lrow, "StorageKey", key);
			}

			if (!string.IsNullOrWhiteSpace(name))
			{
				this.WriteField(lrow, "DisplayName", name);
			}

			var user = sessionstatus?.Owner;

			if (null != user)
			{
				this.WriteField(lrow, "Owner", user);
			}

			// The search priority is only ever raised: with a stored 0 and a computed 10 it
			// becomes 10, while a stored 20 or a computed 0 leaves it unchanged.
			var priorsearch = this.ReadFieldInt32(lrow, "SearchPriority", true, 0);

			if((0 < priority) && (priorsearch < priority))
			{
				Trace(true, LogSeverity.highlight, $@"M4982-20: updating [SearchPriority] for {location} ...");

				this.WriteField(lrow, "SearchPriority", priority);
			}
			else
			{
			}

			var priorrfeatures = (RepositoryFeature)this.ReadFieldInt32(lrow, "Features", true, 0);

			// Features are written only when some were derived and they differ from the stored
			// value, so an update without features never clears them.
			if((RepositoryFeature.None != rfeatures) && (priorrfeatures != rfeatures))
			{
				this.WriteField(lrow, "Features", rfeatures);
			}
			else
			{
				// already recorded.
			}

			/// add storage record if not existing

			if (null != key)
			{
				// The storage row is keyed by the session's storage key and refreshed with its
				// write permission and owner on every update that carries a key.
				var srow = DS.Storages.Rows.Find(key);

				if (null == srow)
				{
					srow = DS.Storages.NewRow();

					srow["StorageKey"] = sessionstatus.StorageKey;

					DS.Storages.Rows.Add(srow);

					Trace(ShowModifications, LogSeverity.pimp, $@"M4984-10: storage {sessionstatus.StorageKey.To20String()} inserted.");
				}

				this.WriteField(srow, "CanWrite", sessionstatus.CanWrite());
				this.WriteField(srow, "Owner", sessionstatus.Owner);
			}

			// Changes are accepted and announced only when this update actually modified the data
			// set.
			if(DS.HasChanges())
			{
				DS.AcceptChanges();

				QueueEvent(new DataSetModifiedEvent());
			}

			return true;
		}

		#endregion

		#region W R I T E   S E T T I N G S   W O R K

		class WriteEvent : Common.Stateful.StatefulObject.WaitableEventTaskBase<int>
		{
			public string Location { get; }
			public string Key { get; }
			public Object Value { get; }

			public WriteEvent(string location, string settingkey, object value)
			{
				this.Location = location;
				this.Key = settingkey;
				this.Value = value;
			}

			#region Object overrides

			#endregion
		}

		/// <summary>
		/// The setting key names a column of the Locations row, so the value must suit that column;
		/// an unknown location throws instead of creating a row.
		/// </summary>
		private bool WriteWork(WriteEvent e)
		{
			var lrow = DS.Locations.Rows.Find(e.Location);

			if (null != lrow)
			{
				lrow[e.Key] = e.Value;
			}
			else
			{
				throw new FileNotFoundException($@"E4842-07: repository settings record not found.");
			}

			// Unlike UpdateWork, the modified event is queued after every successful write,
			// whether or not the value changed.
			DS.Locations.AcceptChanges();

			QueueEvent(new DataSetModifiedEvent());

			return true;
		}

		#endregion

		#region G E T   S E T T I N G S   M E T H O D S

		class GetSettingsEvent : Common.Stateful.StatefulObject.WaitableEventTaskBase<RepositorySettings[]>
		{
			public RepositoryQuery Query { get; }

			public GetSettingsEvent(RepositoryQuery query)
			{
				this.Query = query;
			}
		}

		private bool GetSettingsWork(GetSettingsEvent e)
		{
			var query = e.Query;
			// Only the query's Location is used as a filter; without it every location row is
			// returned, which is why GetSearchRepositories filters on SearchPriority itself.
			var view = new DataView(DS.Locations);

			switch(query?.Location)
			{
				// if specific location given, filter by location.
				case string location: view.RowFilter = $@"Location = {location.Quote()}"; break;

				default: break;
			}

			e.Result = view.Cast<DataRowView>().Select(r => ConvertSettings(r.Row)).ToArray();

			return true;
		}

		/// <summary>
		/// Missing values come through as null or defaults: a DBNull timestamp leaves LastStatus
		/// unset, and CanWrite is only set when a storage row exists for the key.
		/// </summary>
		private RepositorySettings ConvertSettings(DataRow lrow)
		{
			var settings = new RepositorySettings();

			settings.Location = lrow["Location"] as string;
			settings.StorageKey = lrow["StorageKey"] as byte[];

			settings.SearchPriority = this.ReadFieldInt32(lrow, "SearchPriority", true, 0);
			settings.DisplayName = lrow["DisplayName"] as string;

			switch(lrow["LastServerTimestamp"])
			{
				case DateTime stamp: settings.LastStatus = stamp; break;
			}

			var srow = DS.Storages.Rows.Find(settings.StorageKey);

			if(null != srow)
			{
				settings.CanWrite = (bool)srow["CanWrite"];
			}

			return settings;
		}

		#endregion
	}

	#endregion
}

using QUASADEX.Commands;
using System.Collections.Generic;

namespace Applications.Chat.Data
{
	/// <summary> A collection of access control records. </summary>
	public class AccessControlCollection : RecordSource<AccessControlEntry>
	{
		/// <summary>
		/// Null until the first participant is added; IsEmpty treats null and an empty list alike.
		/// </summary>
		public List<AccessControlEntry> Entries;

		public override IEnumerable<object> GetRecords() => Entries;

		/// <summary> Return a value indicating if the collection has no entries. </summary>
		public bool IsEmpty() => Entries == null || Entries.Count == 0;

		/// <summary>
		/// Duplicates are not checked, so the same name may appear more than once.
		/// </summary>
		public AccessControlCollection WithParticipant( string name, string permission )
		{
			Entries = Entries ?? new List<AccessControlEntry>();

			Entries.Add( new AccessControlEntry( name, permission ) );

			return this;
		}

		public AccessControlCollection WithReader( string username )
		{
			return WithParticipant( username, "read" );
		}

		public AccessControlCollection WithParticipants( string access, IEnumerable<string> upnlist )
		{
			// Throws if upnlist is null; every name gets the same access.
			foreach( var upn in upnlist ) WithParticipant( upn, access );

			return this;
		}

	}
}

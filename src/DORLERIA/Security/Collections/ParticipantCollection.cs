/*
 * Merges participant data by user name into one entry each. The data comes from security contexts
 * added directly, sharing-group members applied through Apply, and cryptogram info from search
 * results. Removal only marks an entry for deletion. Adding it again clears the mark and drops its
 * old cryptogram. GetCryptogramFiles reuses existing cryptogram containers and builds new ones for
 * the other active entries, resolving missing certificates through Resolver. All access to the
 * dictionary locks on it, and enumeration runs over copied lists.
 */
namespace DORLERIA.Security.Collections;

using DORLERIA.Exceptions;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Security.Abstract;
using DORLERIA.Security.Data;
using Common;
using Newtonsoft.Json.Linq;
using global::Security.Context;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Change = Changes.Change;

public class ParticipantCollection : IEnumerable<ICollectionParticipant>
{
	/// <summary>
	/// Entries stay in the dictionary once added; deletion only marks them. Enumerating the
	/// collection therefore also yields marked entries.
	/// </summary>
	readonly Dictionary<string, ParticipantEntry> _items;

	public bool IsUpdatePending => GetIsUpdatePending();
	public ICertificateResolver? Resolver { get; }

	public ParticipantCollection(ICertificateResolver? resolver)
	{
		Resolver = resolver;
		_items = new();
	}

	public string ToDebugString()
	{
		lock( _items )
		{
			// Each line shows S when security is set, C for a cryptogram, P for a sharing
			// participant and D when marked for deletion, followed by the user name.
			return _items
				.Select(p => $"- ({(p.Value.Security==null?" ":"S")}{(p.Value.Cryptogram==null?" ":"C")}{(p.Value.Participant==null?" ":"P")}{(p.Value.IsToDelete?"D":" ")}) {p.Key}")
				.ToSeparatorList("\n");

		}
	}

	public IEnumerator<ICollectionParticipant> GetEnumerator()
	{
		return GetEntries().GetEnumerator();
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEntries().GetEnumerator();
	}

	public void Add( ISecurityContext participant )
	{
		// The entry is created if absent, and setting security also clears a delete mark.
		ParticipantEntry entry = GetEntry( participant.UserName, true )!
			.WithSecurity( participant );
	}

	public void AddRange( IEnumerable<ISecurityContext> participants )
	{
		foreach( var participant in participants )
			Add( participant );
	}

	/// <summary>
	/// An unknown key is ignored.
	/// </summary>
	public void Remove( string keyid )
	{
		lock( _items )
		{
			if( _items.TryGetValue( keyid, out var entry ) )
			{
				entry.SetToDelete();
			}
		}
	}

	public void Apply( SharingGroup sgroup, bool replace = true )
	{
		// Keying by user name means a duplicate member in the group keeps its last occurrence.
		var tobeadded = new Dictionary<string, SharingParticipant>();
		foreach( var p in sgroup.Participants )
		{
			tobeadded[ p.UserName ] = p;
		}

		lock( _items )
		{
			foreach( var kvp in tobeadded )
			{
				GetEntry( kvp.Key, true )!.WithParticipant( kvp.Value );
			}

			if( replace )
			{
				// Names just applied are excluded, so only entries missing from the group are
				// marked. GetEntry with createif false does not change the dictionary, so this
				// lazy enumeration over the keys stays valid, and the re-entrant lock allows the
				// nested lock.
				var tobeleft = _items.Keys.Where( k => !tobeadded.ContainsKey( k ) );
				foreach( var username in tobeleft )
				{
					GetEntry( username, false )?.SetToDelete();
				}
			}
		}
	}


	public PublicationACL GetAccessControl()
	{
		PublicationACL acl;
		IEnumerable<DORLERIA.Publications.PublicationACEntry> queryentries;

		lock( _items )
		{
			// GetEntries already returns a copied list, so the lazy Select that runs in the
			// PublicationACL constructor reads a snapshot. Each active entry is granted read
			// permission.
			queryentries = GetEntries( e => e.IsActive ).Select( GetACEntry );
		}

		acl = new PublicationACL( queryentries );
		return acl;
	}

	internal void ApplySearchResult( IEnumerable<ParticipantCryptogramInfo> infos )
	{
		lock( _items )
		{
			foreach( var info in infos )
			{

				// A search result for an unknown user creates a new entry.
				GetEntry( info.UserName, true )!.WithCryptogram( info );

			}
		}
	}

	/// <summary>
	/// For an active entry with a cryptogram container, that container is reused. Otherwise a new
	/// one is made by cgfactory, after resolving the security context if it is missing. A failed
	/// resolution throws and ends the whole call.
	/// </summary>
	internal async Task<List<Change>> GetCryptogramFiles( Func<ISecurityContext, Change> cgfactory )
	{
		var result = new List<Change>();

		foreach( var entry in GetEntries( e => e.IsActive ) )
		{
			var existing = entry.Cryptogram?.Container;

			if( existing != null )
			{
				result.Add( existing );
				continue;
			}

			if( entry.Security == null )
			{
				entry.WithSecurity( await LookupCertificate( entry.UserName ) );
			}

			result.Add( cgfactory( entry.Security ) );
		}

		return result;
	}

	ParticipantEntry? GetEntry( string username, bool createif )
	{
		ParticipantEntry? e;

		lock( _items )
		{
			// The non-short-circuit & still runs TryGetValue when createif is false, so e is
			// always assigned; a new entry is added only when the name is missing and createif is
			// true.
			if( !_items.TryGetValue( username, out e ) & createif )
			{
				_items.Add( username, e = new ParticipantEntry( username ) );
			}
		}

		return e;
	}

	IEnumerable<ParticipantEntry> GetEntries( Func<ParticipantEntry, bool>? filter = null )
	{
		filter = filter ?? (p => true);

		lock( _items )
		{
			// The list is copied inside the lock, so callers can iterate it without holding the
			// lock.
			return _items.Values.Where( filter ).ToList();
		}
	}

	bool GetIsUpdatePending()
	{
		lock( _items )
		{
			return _items.Values.Any( e => e.IsUpdatePending );
		}
	}

	DORLERIA.Publications.PublicationACEntry GetACEntry( ParticipantEntry entry )
	{
		return new PublicationACEntry( entry.UserName, PublicationPermission.read );
	}

	/// <summary>
	/// This throws NotSupportedException when there is no resolver. It throws
	/// CertificateUnresolvedException, carrying the lookup's error, when the lookup finds no
	/// security context.
	/// </summary>
	private async Task<ISecurityContext> LookupCertificate( string username )
	{
		if( this.Resolver == null )
			throw new NotSupportedException( "E4527-13: certificate resolution was not supported." );

		var lookup = await this.Resolver.Lookup( username );
		if( lookup.Security == null )
			throw new CertificateUnresolvedException( $"E4527-12: certificate {username.Quote()} was not resolved.", lookup.Error );

		return lookup.Security;
	}

	class ParticipantEntry : ICollectionParticipant
	{
		public ISecurityContext? Security { get; private set; }
		public ParticipantCryptogramInfo? Cryptogram { get; private set; }
		public string UserName { get; }

		public bool IsActive => !IsToDelete ;
		public bool IsToDelete { get; private set; }
		/// <summary>
		/// An entry needs an update when it is marked for deletion or has no cryptogram yet.
		/// </summary>
		public bool IsUpdatePending => IsToDelete || Cryptogram == null;
		public SharingParticipant? Participant { get; private set; }

		public ParticipantEntry( string username )
		{
			UserName = username;
		}

		public ParticipantEntry WithSecurity( ISecurityContext security )
		{
			security = security ?? throw new ArgumentNullException( nameof( security ) );
			ClearToDelete();
			if( security != null && security != this.Security )
			{
				this.Security = security;
			}
			return this;
		}

		public ParticipantEntry WithCryptogram( ParticipantCryptogramInfo info )
		{
			Cryptogram = info;
			return this;
		}

		public ParticipantEntry WithParticipant( SharingParticipant value )
		{
			// Applying a sharing participant also revives an entry marked for deletion.
			Participant = value;
			ClearToDelete();
			return this;
		}

		public void SetToDelete()
		{
			IsToDelete = true;
		}

		// A cryptogram kept from before the removal may be gone from the publication, so a
		// re-added participant gets a new one.
		void ClearToDelete()
		{
			if( IsToDelete )
			{
				IsToDelete = false;
				Cryptogram = null;
			}
		}
	}
}

/// <summary>
/// Retains information obtained from the cryptogram collection search result.
/// </summary>
public class ParticipantCryptogramInfo
{
	public string KeyIdentifier;
    public DORLERIA.Changes.Change Cryptogram;
    /// <summary>
    /// GetCryptogramFiles returns this container, instead of creating a new one, for an active
    /// entry that has this info.
    /// </summary>
    public DORLERIA.Changes.Change Container;
    public string UserName;
}

/*
 * Tracks whether each peer is succeeding or failing and reports only transitions. ReportStatus
 * creates the peer's entry on first sight, asks the subclass's QualifyStatus whether the raw
 * status counts as success, and calls OnStatusChanged when the entry reports a change. The
 * dictionary is locked only for lookup, and each entry locks itself while it updates.
 */
using System.Collections.Generic;


namespace Common
{
	public abstract class PeerStatusMap<K,S>
	{
		readonly Dictionary<K, PeerStatusEntry>		_peers;



#region Construction

		public PeerStatusMap()
		{
			this._peers = new Dictionary<K, PeerStatusEntry>();
		}

#endregion

#region Reporting
		
		public bool ReportStatus(K identifier, S status)
		{
			var statusChanged = false;

			var entry = GetEntry(identifier);

			statusChanged = entry.ReportStatus(QualifyStatus(status), status);

			if( statusChanged )
			{
				OnStatusChanged(identifier, entry);
			}

			return statusChanged;
		}


		/// <summary>
		/// Asking about an unknown identifier adds an empty entry for it, which counts as not
		/// failed.
		/// </summary>
		public bool IsFailed(K identifier) => GetEntry(identifier).IsFailed;
		
		
		protected virtual void OnStatusChanged(K identifier, PeerStatusEntry entry)
		{
		}

		protected abstract bool QualifyStatus(S status);



		PeerStatusEntry GetEntry(K identifier)
		{
			PeerStatusEntry entry;

			lock(_peers)
			{
				if( _peers.TryGetValue(identifier, out entry) == false )
				{
					entry = new PeerStatusEntry();
					_peers.Add(identifier, entry);
				}
			}

			return entry;
		}

#endregion

#region Nested Types

		protected class PeerStatusEntry
		{
			bool?		_wassuccessful;

			public bool IsFailed => _wassuccessful.HasValue ? _wassuccessful.Value == false : false;
			
			public object PrimaryStatus { get; private set; }



			/// <summary>
			/// A first report counts as a change only if it is a failure; after that only a flip
			/// does, so success, success, failure, failure returns false, false, true, false. The
			/// latest raw status is stored in every case.
			/// </summary>
			public bool ReportStatus(bool success, object status)
			{
				bool statusChanged;

				lock(this)
				{
					if( !_wassuccessful.HasValue )
					{
						_wassuccessful = success;
						statusChanged = success == false;
					}
					else if( _wassuccessful.Value != success )
					{
						_wassuccessful = success;
						statusChanged = true;
					}
					else
					{
						statusChanged = false;
					}

					this.PrimaryStatus = status;
				}

				return statusChanged;
			}
		}
#endregion
	}
}

using System;

using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Replication;
using DRATAVEL.SQL.Abstract;

namespace DRATAVEL.Network.Host
{
	// --

	/// <summary>
	/// CUBE method PULL: the replication records of the host between two times, read from its
	/// database for the puller (who needs full access).
	/// </summary>
	internal class CUBE_PULL : WebCubeTask<PullParameters, PullResult>
	{
		// --

		public CUBE_PULL (WebCallContext  cc) : base (cc)
		{
		}  // method

		// --

		protected override bool  OnBegin ()
		{
			base.OnBegin ();

			CUBEFunctionDriver.CheckAccess (this, PermissionLevel.All);

			var  rp = new ReplicationReadParameters
				{
					RTSAfter = APIRequest.NotBefore,
					RTSBefore = APIRequest.NotAfter == default (DateTime) ? DateTime.UtcNow : APIRequest.NotAfter,
					MaxCount = int.MaxValue,
					EntityKind = ParseEntityKind (APIRequest.Entity),
				};

			var  reader = new CUBE4456ReplicationReader (((IDatabaseConnectionSource) DA).ConnectionFactory);

			APIResult = new PullResult { ReadResult = reader.ReplicationRead (rp) };

			return true;
		}

		// --

		private ReplicationEntityKind  ParseEntityKind (string  entity)
		{
			if (string.IsNullOrEmpty (entity))
			{
				return ReplicationEntityKind.Anchor;
			}

			Check (Enum.TryParse (entity, true, out ReplicationEntityKind  kind), "E4365-26: CUBE method PULL entity '" + entity + "' not supported.");
			return kind;
		}
	}
}

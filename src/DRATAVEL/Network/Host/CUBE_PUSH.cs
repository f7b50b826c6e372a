using System;
using System.Threading.Tasks;

using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Replication;
using DRATAVEL.SQL.Abstract;

namespace DRATAVEL.Network.Host
{
	// --

	/// <summary>
	/// CUBE method PUSH: the source host named in the request has records for this host, which
	/// pulls them (as itself) since its last replicated time and writes them to its database.
	/// </summary>
	internal class CUBE_PUSH : WebCubeTask<PushRequest, PushResult>
	{
		// --

		public CUBE_PUSH (WebCallContext  cc) : base (cc)
		{
		}  // method

		// --

		protected override bool  OnBegin ()
		{
			base.OnBegin ();

			CUBEFunctionDriver.CheckAccess (this, PermissionLevel.All);

			Check (!string.IsNullOrWhiteSpace (APIRequest.Source), "E4365-27: CUBE method PUSH source missing.");

			Work ()
				.ContinueWith (t => SetComplete (t.Exception));

			return false;
		}

		private async Task  Work ()
		{
			var  since = DA.ReplicationStatus (null, null).LastModified;

			using (var  client = new CubeHttpClient { Location = APIRequest.Source, Credential = Dispatcher.Security })
			{
				var  pr = await client.Pull (new PullParameters { NotBefore = since, Destination = Environment.MachineName });

				var  records = pr?.ReadResult?.Records;
				if (records != null && records.Count > 0)
				{
					var  writer = new CUBE4456ReplicationWriter (((IDatabaseConnectionSource) DA).ConnectionFactory);

					writer.Write (new ReplicationWriteParameters { Records = records });
				}

				Trace (this.ShowVerbose, "M4365-28: CUBE method PUSH from " + APIRequest.Source + " wrote " + (records?.Count ?? 0) + " record(s).");
			}

			APIResult = new PushResult ();
		}
	}
}

using System.Collections.Generic;
using System.Data;

using DORLERIA.Streams.Abstract;

using Security.Context;

using DRATAVEL.Data;
using DRATAVEL.Jobs;
using DRATAVEL.Publisher;
using DRATAVEL.Security;

namespace DRATAVEL.Network.Abstract
{
	/// <summary>
	/// The hub of a CUBE host behind its web server: database, local stream repository, access
	/// control, job manager and publisher, shared by every request the host serves.
	/// </summary>
	public interface IWebDispatcher
	{
		DRATAVELWebServer Server { get; }
		DRATAVELWebConfiguration Configuration { get; }
		ISecurityContext Security { get; }
		ILocalStreamRepository LSR { get; }
		CUBE4453JobManager JobManager { get; }
		ICUBE4981PublisherService Publisher { get; }
		INotificationManager Notifications { get; }

		/// <summary>
		/// The server names the host offers its CUBE services to.
		/// </summary>
		string[] Services { get; }

		void Initialize ();

		IDbConnection GetConnection ();
		IDRATAVELDA GetDatabaseAccessor (IAuthorizationTicket ticket = null);

		bool CheckAccess (IAuthorizationTicket ticket, PermissionLevel level);
		bool CheckAccess (IAuthorizationTicket ticket, PermissionLevel level, SignerReference signer);
		void InvalidateAccess (string[] usernames);
		void SetSupervisorAccess (IEnumerable<string> names);
	}
}

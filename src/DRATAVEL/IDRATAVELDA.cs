using System;

using DRATAVEL.Data;
using DRATAVEL.Security;

namespace DRATAVEL
{
	/// <summary>
	/// Database access of a CUBE host: every function of the host (attach, query, retention,
	/// authentication, content, backup, jobs) is one stored procedure call, run for the ticket the
	/// accessor was created with.
	/// </summary>
	public interface IDRATAVELDA
	{
		#region Functions

		AttachResult Attach (byte[] anchorkey, AttachParameters p, SignatureStatus signature);
		QueryResponse Query (byte[] anchorkey, QueryParameters parameters);
		DeleteResponse Delete (DeleteRequest request);
		RetentionResponse Retain (RetentionRequest request);
		StatusResponse Status (StatusRequest request);
		SubscribeResponse Subscribe (SubscribeRequest request);
		QuotaResponse Quota (QuotaRequest request);
		GroupMemberResult[] Manifest (GroupMemberRecord[] records);
		AccessControlResult[] Manifest (AccessControlRecord[] records);
		PermissionUserInfo PermissionsRead (string username);
		ConfigurationResponse ConfigurationControl (ConfigurationRequest request);

		#endregion

		#region Authentication and certificates

		void AuthRequest (byte[] verifier, string accesstoken, AuthRequestParameters p);
		object AuthValidate (byte[] verifier);
		IAuthorizationTicket AuthCheck (string accesstoken);
		void AuthClientCertificate (string sessionidentifier, AuthRequestParameters p);
		CertificateStatus CertificateRegister (CertificateParameters cp);
		CertificateData[] CertificateLookup (SignerReference signer);

		#endregion

		#region Content and retention

		ContentContainerStatus ContentContainerRegister (string containeruri);
		ContentContainerCollection ContentContainers ();
		ContentStatusCollection ContentListing (int cursor, int count);
		ContentStatus ContentInfo (int contentid, byte[] contentkey);
		void ContentReport (byte[] contentkey, ContentEventCode code, long? contentlength, string containeruri);
		RetentionResult RetentionControl (byte[] contentkey, RetentionAction action, string policyname, RetentionKind kind);
		void RetentionCollect (int subjectid);

		#endregion

		#region Backup, replication and jobs

		BackupStatus BackupSetup (BackupParameters p);
		BackupStatus BackupInquiry (int? backupid, string backuplabel = null);
		BackupStatus[] BackupListing ();
		void BackupReport (int backupid, BackupDisposition disposition, Exception error = null);
		ConsensusReplicationStatus ReplicationStatus (string entitykind, byte[] entitykey);
		JobStatusCollection JobFetch (DateTime after, int count);
		void JobReport (JobResult result);
		void JobSchedule (JobParameters p);

		#endregion
	}
}

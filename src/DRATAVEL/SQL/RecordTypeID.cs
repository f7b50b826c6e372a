namespace DRATAVEL.SQL
{
	/// <summary>
	/// Type of a row returned by the CUBE stored procedures, held in its first column; the other
	/// columns are laid out by this id.
	/// </summary>
	public enum RecordTypeID
	{
		AttachResult = 1,
		AttachNotFound = 2,
		RetentionStatus = 3,
		JobStatus = 4,
		ContentStatus = 5,
		ContentBinding = 6,
		RepositoryStatus = 7,
		RepositoryCertificateStatus = 8,
		NodeStatus = 9,
		StorageStatus = 10,
		PolicyStatus = 11,
		SessionStatus = 12,
		CertificateStatus = 13,
		AuthAccessTokenData = 14,
		AuthAuthorizationTicket = 15,
		ErrorIndication = 16,
		ReplicationHeader = 17,
		AnchorReplication = 18,
		AttachmentReplication = 19,
		RetentionReplication = 20,
		SignatureReplication = 21,
		PolicyReplication = 22,
		AccessControlReplication = 23,
		ReplicationTrailer = 24,
		SubscriptionStatus = 25,
		NotificationRecipient = 26,
		BackupStatus = 27,
		ContentContainerStatus = 28,
		ConsensusReplicationStatus = 29,
		PermissionRecord = 30,
		AccessControlResult = 31,
		GroupMemberResult = 32,
		VoucherStatus = 33,
	}
}

create procedure CUBE_P_AttachmentRead
	@UserName		nvarchar(256),
	@Timestamp		datetime,
	@ActiveMember		nvarchar(256),
	@ConsensusKey		varbinary(32),
	@ConsensusKey20		nvarchar(64),
	@NotBefore		datetime	= null,
	@NotAfter		datetime	= null,
	@Fetch			int		= 7,
	@ContentType		nvarchar(256)	= null,
	@Direction		int		= 0
as
begin
	set nocount on

	-- The attachments of the key by master timestamp, at most @Fetch of them: oldest first going
	-- forward (0), newest first going backward (1).
	if @Direction = 1
		select top (@Fetch) 1 as RecordTypeID, ContentKey, InsertTime, UpdateTime, ContentType, ContentIndex, Content, 1 as Disposition
			from CUBE_U_ATTACHMENT
			where ConsensusKey = @ConsensusKey
			and (@NotBefore is null or MasterTimestamp >= @NotBefore)
			and (@NotAfter is null or MasterTimestamp <= @NotAfter)
			and (@ContentType is null or ContentType = @ContentType)
			order by MasterTimestamp desc, Position desc
	else
		select top (@Fetch) 1 as RecordTypeID, ContentKey, InsertTime, UpdateTime, ContentType, ContentIndex, Content, 1 as Disposition
			from CUBE_U_ATTACHMENT
			where ConsensusKey = @ConsensusKey
			and (@NotBefore is null or MasterTimestamp >= @NotBefore)
			and (@NotAfter is null or MasterTimestamp <= @NotAfter)
			and (@ContentType is null or ContentType = @ContentType)
			order by MasterTimestamp, Position
end

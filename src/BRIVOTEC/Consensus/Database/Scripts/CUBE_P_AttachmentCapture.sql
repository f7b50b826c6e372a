create procedure CUBE_P_AttachmentCapture
	@UserName		nvarchar(256),
	@Timestamp		datetime,
	@MLID			int,
	@Affected		varbinary(64),
	@MasterTimestamp	datetime,
	@AttachmentKind		int,
	@ConsensusKey		varbinary(32),
	@Position		int,
	@ContentType		nvarchar(256),
	@Index			nvarchar(256)	= null,
	@AttachmentKey		varbinary(32),
	@Content		varbinary(1024)	= null,
	@ContentKey		varbinary(64)	= null
as
begin
	set nocount on

	declare @Disposition int

	-- One attachment a key: a second capture replaces its content.
	if exists (select AttachmentID from CUBE_U_ATTACHMENT where AttachmentKey = @AttachmentKey)
	begin
		update CUBE_U_ATTACHMENT
			set MLID = @MLID, AttachmentKind = @AttachmentKind, LNA = @Affected, MasterTimestamp = @MasterTimestamp, Position = @Position,
				ContentType = @ContentType, ContentIndex = @Index, ContentKey = @ContentKey, Content = @Content, UpdateTime = @Timestamp, UserName = @UserName
			where AttachmentKey = @AttachmentKey
		set @Disposition = 2
	end
	else
	begin
		insert into CUBE_U_ATTACHMENT (AttachmentKey, MLID, AttachmentKind, LNA, ConsensusKey, MasterTimestamp, Position, ContentType, ContentIndex, ContentKey, Content, InsertTime, UpdateTime, UserName)
			values (@AttachmentKey, @MLID, @AttachmentKind, @Affected, @ConsensusKey, @MasterTimestamp, @Position, @ContentType, @Index, @ContentKey, @Content, @Timestamp, @Timestamp, @UserName)
		set @Disposition = 1
	end

	select 1 as RecordTypeID, ContentKey, InsertTime, UpdateTime, ContentType, ContentIndex, Content, @Disposition as Disposition
		from CUBE_U_ATTACHMENT
		where AttachmentKey = @AttachmentKey
end

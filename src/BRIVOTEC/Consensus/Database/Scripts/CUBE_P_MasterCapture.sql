create procedure CUBE_P_MasterCapture
	@ActiveMember		varbinary(64),
	@CaptureTimestamp	datetime,
	@ActiveDisposition	int,
	@ConsensusKey		varbinary(32),
	@DigestedText		nvarchar(1024)	= null,
	@Sequence		bigint,
	@MasterTimestamp	datetime,
	@ContentDigest		varbinary(32),
	@ContentEncoded		varbinary(1024),
	@NumberOfAttachments	int		= 0,
	@SAddressList		nvarchar(1024),
	@Member0		nvarchar(256)	= null,
	@Member1		nvarchar(256)	= null,
	@Member2		nvarchar(256)	= null,
	@Member3		nvarchar(256)	= null,
	@Member4		nvarchar(256)	= null,
	@Member5		nvarchar(256)	= null,
	@Member6		nvarchar(256)	= null,
	@Member7		nvarchar(256)	= null,
	@Looser0		nvarchar(256)	= null,
	@Looser1		nvarchar(256)	= null,
	@Looser2		nvarchar(256)	= null,
	@Looser3		nvarchar(256)	= null,
	@Looser4		nvarchar(256)	= null,
	@Looser5		nvarchar(256)	= null,
	@Looser6		nvarchar(256)	= null,
	@Looser7		nvarchar(256)	= null
as
begin
	set nocount on

	declare @MLID int

	-- The members are kept as the semicolon-joined list; the numbered members and the
	-- members dropped since the previous list are read from it and from the older lists.
	if not exists (select ConsensusKey from CUBE_U_CONSENSUS_KEY where ConsensusKey = @ConsensusKey)
		insert into CUBE_U_CONSENSUS_KEY (ConsensusKey, DigestedText, CaptureTimestamp)
			values (@ConsensusKey, @DigestedText, @CaptureTimestamp)

	if not exists (select MLID from CUBE_U_MASTER where ConsensusKey = @ConsensusKey and Sequence = @Sequence)
		insert into CUBE_U_MASTER (ConsensusKey, Sequence, MasterTimestamp, CaptureTimestamp, ContentDigest, ContentEncoded, NumberOfAttachments, SAddressList)
			values (@ConsensusKey, @Sequence, @MasterTimestamp, @CaptureTimestamp, @ContentDigest, @ContentEncoded, @NumberOfAttachments, @SAddressList)

	select @MLID = MLID from CUBE_U_MASTER where ConsensusKey = @ConsensusKey and Sequence = @Sequence

	-- The list becomes the active one of the capturing member.
	if exists (select MLID from CUBE_U_MASTER_ACTIVE where LNA = @ActiveMember and ConsensusKey = @ConsensusKey)
		update CUBE_U_MASTER_ACTIVE
			set MLID = @MLID, MasterTimestamp = @MasterTimestamp, ActiveDisposition = @ActiveDisposition, CaptureTimestamp = @CaptureTimestamp
			where LNA = @ActiveMember and ConsensusKey = @ConsensusKey
	else
		insert into CUBE_U_MASTER_ACTIVE (LNA, ConsensusKey, MLID, MasterTimestamp, ActiveDisposition, CaptureTimestamp)
			values (@ActiveMember, @ConsensusKey, @MLID, @MasterTimestamp, @ActiveDisposition, @CaptureTimestamp)

	select 6 as RecordTypeID, @MLID as MLID
end

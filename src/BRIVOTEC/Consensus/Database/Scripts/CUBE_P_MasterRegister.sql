create procedure CUBE_P_MasterRegister
	@ConsensusKey		varbinary(32),
	@DigestedText		nvarchar(1024)	= null,
	@Sequence		bigint,
	@MasterTimestamp	datetime,
	@CaptureTimestamp	datetime,
	@ContentDigest		varbinary(32),
	@ContentEncoded		varbinary(1024),
	@NumberOfAttachments	int		= 0,
	@SAddressList		nvarchar(1024)
as
begin
	set nocount on

	-- A master list learnt from another member: kept once per key and sequence, without
	-- making it the active list of a local node.
	if not exists (select ConsensusKey from CUBE_U_CONSENSUS_KEY where ConsensusKey = @ConsensusKey)
		insert into CUBE_U_CONSENSUS_KEY (ConsensusKey, DigestedText, CaptureTimestamp)
			values (@ConsensusKey, @DigestedText, @CaptureTimestamp)

	if not exists (select MLID from CUBE_U_MASTER where ConsensusKey = @ConsensusKey and Sequence = @Sequence)
		insert into CUBE_U_MASTER (ConsensusKey, Sequence, MasterTimestamp, CaptureTimestamp, ContentDigest, ContentEncoded, NumberOfAttachments, SAddressList)
			values (@ConsensusKey, @Sequence, @MasterTimestamp, @CaptureTimestamp, @ContentDigest, @ContentEncoded, @NumberOfAttachments, @SAddressList)

	select 6 as RecordTypeID, MLID from CUBE_U_MASTER where ConsensusKey = @ConsensusKey and Sequence = @Sequence
end

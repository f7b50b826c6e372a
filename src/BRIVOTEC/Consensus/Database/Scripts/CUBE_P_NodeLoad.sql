create procedure CUBE_P_NodeLoad
	@LNA			varbinary(64)
as
begin
	set nocount on

	-- The keys this node holds an active master list for.
	select 1 as RecordTypeID, a.ConsensusKey, k.DigestedText, a.MasterTimestamp, a.ActiveDisposition
		from CUBE_U_MASTER_ACTIVE a
		join CUBE_U_CONSENSUS_KEY k on k.ConsensusKey = a.ConsensusKey
		where a.LNA = @LNA
		order by a.ConsensusKey

	-- The newest master timestamp among them, when there is one.
	if exists (select MLID from CUBE_U_MASTER_ACTIVE where LNA = @LNA)
		select 2 as RecordTypeID, max(MasterTimestamp) as LastMasterTimestamp
			from CUBE_U_MASTER_ACTIVE
			where LNA = @LNA
end

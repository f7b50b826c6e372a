create procedure CUBE_P_NodeSynchronize
	@ActiveMember		nvarchar(256),
	@RequestingMember	nvarchar(256),
	@LastMasterListTimestamp datetime
as
begin
	set nocount on

	-- Keys whose newest master list, captured after the last one of the requester, leaves the
	-- requester out: the requester has lost them.
	select 4 as RecordTypeID, m.ConsensusKey, m.CaptureTimestamp
		from CUBE_U_MASTER m
		where m.CaptureTimestamp > @LastMasterListTimestamp
		and not (m.SAddressList like '%' + @RequestingMember + '%')
		and not exists (select n.MLID from CUBE_U_MASTER n where n.ConsensusKey = m.ConsensusKey and n.Sequence > m.Sequence)
		order by m.CaptureTimestamp
end

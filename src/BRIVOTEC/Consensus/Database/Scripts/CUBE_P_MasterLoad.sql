create procedure CUBE_P_MasterLoad
	@ActiveMember		nvarchar(256),
	@ConsensusKey		varbinary(32)
as
begin
	set nocount on

	-- Every master list stored for the key, oldest first.
	select 3 as RecordTypeID, ContentEncoded
		from CUBE_U_MASTER
		where ConsensusKey = @ConsensusKey
		order by Sequence
end

create procedure CUBE_P_MasterLoose
	@ActiveMember		varbinary(64),
	@ConsensusKey		varbinary(32),
	@CaptureTS		datetime
as
begin
	set nocount on

	-- The member no longer holds the key: its active master list is dropped, the lists stay.
	delete CUBE_U_MASTER_ACTIVE
		where LNA = @ActiveMember and ConsensusKey = @ConsensusKey
end

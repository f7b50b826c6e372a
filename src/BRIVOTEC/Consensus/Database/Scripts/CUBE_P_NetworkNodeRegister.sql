create procedure CUBE_P_NetworkNodeRegister
	@LNA			varbinary(64),
	@NetworkName		nvarchar(256),
	@KeyIdentifier		nvarchar(256),
	@PublicKeyEncoded	varbinary(1024)	= null,
	@Contingent		nvarchar(256)	= null
as
begin
	set nocount on

	-- A node known on the network: registered once, its key kept when none is given.
	if exists (select NodeID from CUBE_U_NETWORK_NODE where LNA = @LNA)
	begin
		update CUBE_U_NETWORK_NODE
			set NetworkName = @NetworkName, KeyIdentifier = @KeyIdentifier
			where LNA = @LNA

		if not (@PublicKeyEncoded is null)
			update CUBE_U_NETWORK_NODE set PublicKeyEncoded = @PublicKeyEncoded where LNA = @LNA

		if not (@Contingent is null)
			update CUBE_U_NETWORK_NODE set Contingent = @Contingent where LNA = @LNA
	end
	else
		insert into CUBE_U_NETWORK_NODE (LNA, Contingent, NetworkName, KeyIdentifier, PublicKeyEncoded)
			values (@LNA, @Contingent, @NetworkName, @KeyIdentifier, @PublicKeyEncoded)

	select 8 as RecordTypeID, NodeID from CUBE_U_NETWORK_NODE where LNA = @LNA
end

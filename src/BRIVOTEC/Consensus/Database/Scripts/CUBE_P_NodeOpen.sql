create procedure CUBE_P_NodeOpen
	@Contingent		nvarchar(256)	= null,
	@NetworkName		nvarchar(256),
	@PublicKeyEncoded	varbinary(1024),
	@KeyIdentifier		nvarchar(256),
	@LNA			varbinary(64)
as
begin
	set nocount on

	-- The address of the node: registered on first open, its key and names refreshed later.
	if exists (select NodeID from CUBE_U_NETWORK_NODE where LNA = @LNA)
		update CUBE_U_NETWORK_NODE
			set Contingent = @Contingent, NetworkName = @NetworkName, KeyIdentifier = @KeyIdentifier, PublicKeyEncoded = @PublicKeyEncoded
			where LNA = @LNA
	else
		insert into CUBE_U_NETWORK_NODE (LNA, Contingent, NetworkName, KeyIdentifier, PublicKeyEncoded)
			values (@LNA, @Contingent, @NetworkName, @KeyIdentifier, @PublicKeyEncoded)

	select 8 as RecordTypeID, NodeID from CUBE_U_NETWORK_NODE where LNA = @LNA
end

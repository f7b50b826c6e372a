create procedure CUBE_P_ReplicationStatus
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @EntityKind         nvarchar(64)    = null,
    @EntityKey          varbinary(32)   = null
as
begin
    set nocount on;

    select 29 as RecordTypeID, @EntityKey as ConsensusKey,
        isnull(max(UpdateTime), cast('0001-01-01' as datetime2)) as LastModified
        from CUBE_U_ANCHOR_ATTACHMENT where @EntityKey is null or AnchorKey = @EntityKey;
end

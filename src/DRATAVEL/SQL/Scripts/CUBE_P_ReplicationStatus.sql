create procedure CUBE_P_ReplicationStatus
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @EntityKind         nvarchar(64)    = null,
    @EntityKey          varbinary(32)   = null
as
begin
    set nocount on;

    declare @lastmodified datetime2;
    select @lastmodified = max(UpdateTime) from CUBE_U_ANCHOR_ATTACHMENT where @EntityKey is null or AnchorKey = @EntityKey;

    select 29 as RecordTypeID, @EntityKey as ConsensusKey, @lastmodified as LastModified;
end

create procedure CUBE_P_ContentInfo
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @ContentID          int             = null,
    @ContentKey         varbinary(32)   = null
as
begin
    set nocount on;

    declare @key varbinary(32);
    set @key = @ContentKey;
    if @key is null
        select @key = ContentKey from CUBE_U_CONTENT where ContentID = @ContentID;

    select 5 as RecordTypeID, ContentID, ContentKey, ContentLength, HasContent, LocalState from CUBE_U_CONTENT where ContentKey = @key;
    select 3 as RecordTypeID, PolicyOwner, PolicyName as StorageGroup, PolicyDisposition, RetentionDisposition, StartTime
        from CUBE_U_RETENTION where ItemKey = @key;
end

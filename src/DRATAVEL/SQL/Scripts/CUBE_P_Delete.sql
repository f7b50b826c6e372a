create procedure CUBE_P_Delete
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @CallTime           datetime2,
    @ContentKey         varbinary(32)
as
begin
    set nocount on;

    if exists (select 1 from CUBE_U_RETENTION where ItemKey = @ContentKey)
    begin
        select 16 as RecordTypeID, 'E4365-41: content is retained.' as ErrorMessage, 1 as ErrorCode;
        return 0;
    end
    update CUBE_U_CONTENT set HasContent = 0, ModifiedTime = @CallTime where ContentKey = @ContentKey;
end

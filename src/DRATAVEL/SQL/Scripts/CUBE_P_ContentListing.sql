create procedure CUBE_P_ContentListing
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @Cursor             int,
    @Fetch              int
as
begin
    set nocount on;

    select top (@Fetch) 5 as RecordTypeID, ContentID, ContentKey, ContentLength, HasContent, LocalState from CUBE_U_CONTENT where ContentID > @Cursor order by ContentID;
end

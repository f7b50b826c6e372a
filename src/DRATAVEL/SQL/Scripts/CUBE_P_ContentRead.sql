create procedure CUBE_P_ContentRead
    @ContentKey         varbinary(32)
as
begin
    set nocount on;
    select 5 as RecordTypeID, ContentID, ContentLength, Content from CUBE_U_CONTENT where ContentKey = @ContentKey;
end

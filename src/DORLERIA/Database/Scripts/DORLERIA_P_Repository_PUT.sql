create procedure DORLERIA_P_Repository_PUT
    @ContentKey         varbinary(32),
    @Content            image
as
begin
    if not exists (select ContentID from DORLERIA_CONTENT where ContentKey = @ContentKey)
        insert into DORLERIA_CONTENT (ContentKey, Content) values (@ContentKey, @Content)
    else
        update DORLERIA_CONTENT set Content = @Content where ContentKey = @ContentKey and Content is null
    select 5, ContentKey from DORLERIA_CONTENT where ContentKey = @ContentKey
end

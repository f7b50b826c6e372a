create procedure DORLERIA_P_ContentRegister
    @ContentKey         varbinary(32),
    @ContentLength      bigint
as
begin
    declare @ContentID int
    declare @Disposition int
    set @Disposition = 2
    select @ContentID = ContentID from DORLERIA_CONTENT where ContentKey = @ContentKey
    if @ContentID is null
    begin
        insert into DORLERIA_CONTENT (ContentKey, ContentLength) values (@ContentKey, @ContentLength)
        select @ContentID = ContentID from DORLERIA_CONTENT where ContentKey = @ContentKey
        set @Disposition = 1
    end
    select 5, @ContentID, @Disposition
end

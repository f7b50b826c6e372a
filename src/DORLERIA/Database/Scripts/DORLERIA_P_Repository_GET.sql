create procedure DORLERIA_P_Repository_GET
    @ContentKey         varbinary(32)
as
begin
    select 5, Content from DORLERIA_CONTENT where ContentKey = @ContentKey
end

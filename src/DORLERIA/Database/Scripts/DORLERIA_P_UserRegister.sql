create procedure DORLERIA_P_UserRegister
    @UserName           varchar(256),
    @Timestamp          datetime
as
begin
    declare @UserID int
    declare @Disposition int
    set @Disposition = 2
    select @UserID = UserID from DORLERIA_USER where UserName = @UserName
    if @UserID is null
    begin
        insert into DORLERIA_USER (UserName, RTS) values (@UserName, @Timestamp)
        select @UserID = UserID from DORLERIA_USER where UserName = @UserName
        set @Disposition = 1
    end
    select 1, @UserID, @Disposition
end

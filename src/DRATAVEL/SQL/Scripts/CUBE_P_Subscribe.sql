create procedure CUBE_P_Subscribe
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @CallTime           datetime2,
    @AnchorKey          varbinary(32)   = null,
    @Action             int
as
begin
    set nocount on;

    if @Action = 1 and not exists (select 1 from CUBE_U_SUBSCRIPTION where UserName = @UserName and AnchorKey = @AnchorKey)
        insert into CUBE_U_SUBSCRIPTION (UserName, AnchorKey, CreatedTime) values (@UserName, @AnchorKey, @CallTime);
    else if @Action = 0
        delete from CUBE_U_SUBSCRIPTION where UserName = @UserName and AnchorKey = @AnchorKey;

    if @Action = 2
        select 25 as RecordTypeID, AnchorKey, 1 as Disposition from CUBE_U_SUBSCRIPTION where UserName = @UserName;
    else
        select 25 as RecordTypeID, @AnchorKey as AnchorKey, @Action as Disposition;
end

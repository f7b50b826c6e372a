create procedure CUBE_P_AccessControl
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @AffectedUserName   nvarchar(256),
    @Privilege          int,
    @IsRevoke           int             = 0,
    @IsQuery            int             = 0
as
begin
    set nocount on;

    -- privileges: read gives content and attachment read, write adds content and attachment write,
    -- owner adds signing and all
    if @IsQuery = 0
    begin
        delete from CUBE_U_PERMISSION where UserName = @AffectedUserName;
        if @IsRevoke = 0
            insert into CUBE_U_PERMISSION (UserName, Permission)
                select @AffectedUserName, p.Permission from (values (1, 0), (3, 0), (2, 1), (4, 1), (5, 2), (0, 2)) p (Permission, Privilege)
                where p.Privilege <= @Privilege;
        if not exists (select 1 from CUBE_U_USER where UserName = @AffectedUserName)
            insert into CUBE_U_USER (UserName) values (@AffectedUserName);
        update CUBE_U_USER set GeneralAccess = case when @IsRevoke = 0 then @Privilege else 0 end where UserName = @AffectedUserName;
    end

    select 31 as RecordTypeID, 0 as Disposition, UserName, Permission from CUBE_U_PERMISSION where UserName = @AffectedUserName;
end

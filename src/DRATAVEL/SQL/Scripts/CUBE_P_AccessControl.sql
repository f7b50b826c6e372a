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
        begin
            insert into CUBE_U_PERMISSION (UserName, Permission) values (@AffectedUserName, 1);
            insert into CUBE_U_PERMISSION (UserName, Permission) values (@AffectedUserName, 3);
            if @Privilege >= 1
            begin
                insert into CUBE_U_PERMISSION (UserName, Permission) values (@AffectedUserName, 2);
                insert into CUBE_U_PERMISSION (UserName, Permission) values (@AffectedUserName, 4);
            end
            if @Privilege >= 2
            begin
                insert into CUBE_U_PERMISSION (UserName, Permission) values (@AffectedUserName, 5);
                insert into CUBE_U_PERMISSION (UserName, Permission) values (@AffectedUserName, 0);
            end
        end
        if not exists (select 1 from CUBE_U_USER where UserName = @AffectedUserName)
            insert into CUBE_U_USER (UserName, GeneralAccess, AssertedQuota, ActiveQuota, BSUsed, BSPurchased)
                values (@AffectedUserName, 0, CONVERT(bigint, 0), CONVERT(bigint, 0), CONVERT(bigint, 0), CONVERT(bigint, 0));
        update CUBE_U_USER set GeneralAccess = case when @IsRevoke = 0 then @Privilege else 0 end where UserName = @AffectedUserName;
    end

    select 31 as RecordTypeID, 0 as Disposition, UserName, Permission from CUBE_U_PERMISSION where UserName = @AffectedUserName;
end

create procedure CUBE_P_Quota
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @Action             int,
    @AffectedUserName   nvarchar(256)   = null,
    @QuotaRequested     bigint          = 0,
    @CapacityRequested  bigint          = 0,
    @VoucherCode        nvarchar(256)   = null,
    @UserNameRestriction nvarchar(256)  = null
as
begin
    set nocount on;

    declare @user nvarchar(256);
    set @user = @AffectedUserName;
    if @user is null
        set @user = @UserName;

    if not @UserNameRestriction is null and @UserNameRestriction <> @user
    begin
        select 16 as RecordTypeID, 'E4365-42: voucher was restricted to another user.' as ErrorMessage, 1 as ErrorCode;
        return 0;
    end

    if not exists (select 1 from CUBE_U_USER where UserName = @user)
        insert into CUBE_U_USER (UserName, GeneralAccess, AssertedQuota, ActiveQuota, BSUsed, BSPurchased)
            values (@user, 0, CONVERT(bigint, 0), CONVERT(bigint, 0), CONVERT(bigint, 0), CONVERT(bigint, 0));

    if @Action = 0  -- voucher push
        update CUBE_U_USER set AssertedQuota = AssertedQuota + @QuotaRequested, BSPurchased = BSPurchased + @CapacityRequested
            where UserName = @user;

    select 12 as RecordTypeID, UserName, @SessionIdentifier as SessionIdentifier, GeneralAccess, AssertedQuota, ActiveQuota, BSUsed, BSPurchased
        from CUBE_U_USER where UserName = @user;

    -- the limits the voucher reply carries
    select 33 as RecordTypeID, BSPurchased as CapacityLimit, AssertedQuota as QuotaLimit
        from CUBE_U_USER where UserName = @user;
end

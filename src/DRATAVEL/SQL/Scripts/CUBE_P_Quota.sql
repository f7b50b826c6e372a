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

    declare @user nvarchar(256) = isnull(@AffectedUserName, @UserName);

    if @UserNameRestriction is not null and @UserNameRestriction <> @user
    begin
        select 16 as RecordTypeID, N'E4365-42: voucher was restricted to another user.' as ErrorMessage, 1 as ErrorCode;
        return;
    end

    if not exists (select 1 from CUBE_U_USER where UserName = @user)
        insert into CUBE_U_USER (UserName) values (@user);

    if @Action = 0  -- voucher push
        update CUBE_U_USER set AssertedQuota = AssertedQuota + @QuotaRequested, BSPurchased = BSPurchased + @CapacityRequested
            where UserName = @user;

    select 12 as RecordTypeID, UserName, isnull(@SessionIdentifier, N''), GeneralAccess, AssertedQuota, ActiveQuota, BSUsed, BSPurchased
        from CUBE_U_USER where UserName = @user;
end

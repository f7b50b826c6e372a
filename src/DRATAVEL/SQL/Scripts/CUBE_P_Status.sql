create procedure CUBE_P_Status
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @Actions            nvarchar(1024)  = null
as
begin
    set nocount on;

    declare @lastmodified datetime2;

    if not @UserName is null and not exists (select 1 from CUBE_U_USER where UserName = @UserName)
        insert into CUBE_U_USER (UserName, GeneralAccess, AssertedQuota, ActiveQuota, BSUsed, BSPurchased)
            values (@UserName, 0, CONVERT(bigint, 0), CONVERT(bigint, 0), CONVERT(bigint, 0), CONVERT(bigint, 0));

    if @Actions is null or @Actions like '%session%'
    begin
        if @UserName is null
            select 12 as RecordTypeID, 'anonymous' as UserName, @SessionIdentifier as SessionIdentifier,
                0 as GeneralAccess, CONVERT(bigint, 0) as AssertedQuota, CONVERT(bigint, 0) as ActiveQuota, CONVERT(bigint, 0) as BSUsed, CONVERT(bigint, 0) as BSPurchased;
        else
            select 12 as RecordTypeID, UserName, @SessionIdentifier as SessionIdentifier,
                GeneralAccess, AssertedQuota, ActiveQuota, BSUsed, BSPurchased
                from CUBE_U_USER where UserName = @UserName;
    end

    if @Actions is null or @Actions like '%repository%'
        select 7 as RecordTypeID,
            (select Argument2S from CUBE_U_CONFIGURATION where Action = 0) as Location,
            (select Argument2S from CUBE_U_CONFIGURATION where Action = 1) as Owner;

    if @Actions is null or @Actions like '%storage%'
    begin
        select @lastmodified = max(UpdateTime) from CUBE_U_ANCHOR_ATTACHMENT;
        select 10 as RecordTypeID,
            (select Argument2Key from CUBE_U_CONFIGURATION where Action = 2) as StorageKey,
            (select Argument2S from CUBE_U_CONFIGURATION where Action = 2) as StorageName,
            '1.0' as SchemaVersion,
            @lastmodified as LastModified,
            (select count(*) from CUBE_U_ANCHOR_ATTACHMENT) as ReplicationSequence;
    end
end

create procedure CUBE_P_Status
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @Actions            nvarchar(max)   = null
as
begin
    set nocount on;

    if @UserName is not null and not exists (select 1 from CUBE_U_USER where UserName = @UserName)
        insert into CUBE_U_USER (UserName) values (@UserName);

    if @Actions is null or charindex(N'session', @Actions) > 0
        select 12 as RecordTypeID, isnull(@UserName, N'anonymous'), isnull(@SessionIdentifier, N''),
            isnull(u.GeneralAccess, 0), isnull(u.AssertedQuota, 0), u.ActiveQuota, u.BSUsed, u.BSPurchased
            from (select 1 as one) x left join CUBE_U_USER u on u.UserName = @UserName;

    if @Actions is null or charindex(N'repository', @Actions) > 0
        select 7 as RecordTypeID,
            (select Argument2S from CUBE_U_CONFIGURATION where Action = 0) as Location,
            (select Argument2S from CUBE_U_CONFIGURATION where Action = 1) as Owner;

    if @Actions is null or charindex(N'storage', @Actions) > 0
        select 10 as RecordTypeID,
            (select Argument2Key from CUBE_U_CONFIGURATION where Action = 2) as StorageKey,
            (select Argument2S from CUBE_U_CONFIGURATION where Action = 2) as StorageName,
            N'1.0' as SchemaVersion,
            isnull((select max(UpdateTime) from CUBE_U_ANCHOR_ATTACHMENT), cast('0001-01-01' as datetime2)) as LastModified,
            (select count(*) from CUBE_U_ANCHOR_ATTACHMENT) as ReplicationSequence;
end

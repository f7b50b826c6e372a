create procedure CUBE_P_RW_Policy
    @PolicyKey          varbinary(32),
    @PolicyOwner        nvarchar(256)   = null,
    @StorageGroup       nvarchar(256),
    @CreatedTime        datetime2,
    @LastCollected      datetime2       = null,
    @BSUsed             bigint          = 0,
    @BSPurchased        bigint          = 0
as
begin
    set nocount on;
    delete from CUBE_U_POLICY where PolicyKey = @PolicyKey;
    insert into CUBE_U_POLICY (PolicyKey, PolicyOwner, StorageGroup, CreatedTime, LastCollected, BSUsed, BSPurchased)
        values (@PolicyKey, @PolicyOwner, @StorageGroup, @CreatedTime, @LastCollected, @BSUsed, @BSPurchased);
end

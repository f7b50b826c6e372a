create procedure CUBE_P_RW_Retention
    @StartTime          datetime2,
    @EndTime            datetime2       = null,
    @ItemKind           int,
    @PolicyKey          varbinary(32),
    @ItemKey            varbinary(32)
as
begin
    set nocount on;
    declare @policy nvarchar(256), @owner nvarchar(256);
    select @policy = StorageGroup, @owner = PolicyOwner from CUBE_U_POLICY where PolicyKey = @PolicyKey;
    if @policy is null
    begin
        select 16 as RecordTypeID, N'E4365-43: retention policy was not replicated.' as ErrorMessage, 1 as ErrorCode;
        return;
    end

    delete from CUBE_U_RETENTION where ItemKey = @ItemKey and PolicyName = @policy and Kind = @ItemKind;
    if @EndTime is null or @EndTime <= '0001-01-01' or @EndTime > sysutcdatetime()
        insert into CUBE_U_RETENTION (ItemKey, PolicyName, Kind, PolicyOwner, PolicyDisposition, RetentionDisposition, StartTime)
            values (@ItemKey, @policy, @ItemKind, @owner, 1, 1, @StartTime);
end

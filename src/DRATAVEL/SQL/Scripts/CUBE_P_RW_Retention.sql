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
        select 16 as RecordTypeID, 'E4365-43: retention policy was not replicated.' as ErrorMessage, 1 as ErrorCode;
        return 0;
    end

    -- a retention that has ended (its end after its start) is not kept
    delete from CUBE_U_RETENTION where ItemKey = @ItemKey and PolicyName = @policy and Kind = @ItemKind;
    if @EndTime is null or @EndTime <= @StartTime
        insert into CUBE_U_RETENTION (ItemKey, PolicyName, Kind, PolicyOwner, PolicyDisposition, RetentionDisposition, StartTime)
            values (@ItemKey, @policy, @ItemKind, @owner, 1, 1, @StartTime);
end

create procedure CUBE_P_RetentionControl
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @CallTime           datetime2,
    @ItemKey            varbinary(32)   = null,
    @Action             int,
    @PolicyName         nvarchar(256)   = null,
    @Kind               int             = 0,
    @PolicyKey          varbinary(32)   = null
as
begin
    set nocount on;

    declare @policy nvarchar(256), @contentid int;
    set @policy = @PolicyName;
    if @policy is null
        set @policy = 'default';
    if @Kind is null
        set @Kind = 0;

    if @Action = 0 or @Action = 1       -- retain
    begin
        -- the key of a policy is the digest of its owner and name
        if not exists (select 1 from CUBE_U_POLICY where PolicyKey = @PolicyKey)
            insert into CUBE_U_POLICY (PolicyKey, PolicyOwner, StorageGroup, CreatedTime, LastCollected, BSUsed, BSPurchased)
                values (@PolicyKey, @UserName, @policy, @CallTime, null, CONVERT(bigint, 0), CONVERT(bigint, 0));

        if not exists (select 1 from CUBE_U_RETENTION where ItemKey = @ItemKey and PolicyName = @policy and Kind = @Kind)
            insert into CUBE_U_RETENTION (ItemKey, PolicyName, Kind, PolicyOwner, PolicyDisposition, RetentionDisposition, StartTime)
            values (@ItemKey, @policy, @Kind, @UserName, 1, 1, @CallTime);
    end
    else if @Action = 2 or @Action = 6   -- unretain, delete
    begin
        delete from CUBE_U_RETENTION where ItemKey = @ItemKey and PolicyName = @policy and Kind = @Kind;
        if not exists (select 1 from CUBE_U_RETENTION where ItemKey = @ItemKey)
        begin
            select @contentid = ContentID from CUBE_U_CONTENT where ContentKey = @ItemKey;
            if not @contentid is null
                insert into CUBE_U_JOB (JobType, SubjectID, JobParameters, DueTime, DoneTime, ErrorMessage) values ('ContentCleanup', @contentid, null, @CallTime, null, null);
        end
    end

    if @Action = 4              -- stream listing: the contents the policy retains
    begin
        select 5 as RecordTypeID, c.ContentKey, c.ContentLength
            from CUBE_U_RETENTION r inner join CUBE_U_CONTENT c on c.ContentKey = r.ItemKey
            where r.PolicyName = @policy and r.Kind = @Kind;
        return 0;
    end

    if @Action = 5              -- policy listing: each policy once
    begin
        select 11 as RecordTypeID, PolicyOwner, StorageGroup, PolicyKey, BSUsed, BSPurchased from CUBE_U_POLICY;
        return 0;
    end

    select 3 as RecordTypeID, PolicyOwner, PolicyName as StorageGroup, PolicyDisposition, RetentionDisposition, StartTime
        from CUBE_U_RETENTION where ItemKey = @ItemKey and Kind = @Kind;
end

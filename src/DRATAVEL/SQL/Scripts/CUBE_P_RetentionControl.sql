create procedure CUBE_P_RetentionControl
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @ItemKey            varbinary(32)   = null,
    @Action             int,
    @PolicyName         nvarchar(256)   = null,
    @Kind               int             = 0
as
begin
    set nocount on;

    declare @policy nvarchar(256) = isnull(@PolicyName, N'default');

    if @Action in (0, 1)        -- retain
    begin
        declare @policykey varbinary(32) = hashbytes('SHA2_256', isnull(@UserName, N'') + N'/' + @policy);
        if not exists (select 1 from CUBE_U_POLICY where PolicyKey = @policykey)
            insert into CUBE_U_POLICY (PolicyKey, PolicyOwner, StorageGroup, CreatedTime) values (@policykey, @UserName, @policy, sysutcdatetime());

        if not exists (select 1 from CUBE_U_RETENTION where ItemKey = @ItemKey and PolicyName = @policy and Kind = @Kind)
            insert into CUBE_U_RETENTION (ItemKey, PolicyName, Kind, PolicyOwner, PolicyDisposition, RetentionDisposition, StartTime)
            values (@ItemKey, @policy, @Kind, @UserName, 1, 1, sysutcdatetime());
    end
    else if @Action in (2, 6)   -- unretain, delete
    begin
        delete from CUBE_U_RETENTION where ItemKey = @ItemKey and PolicyName = @policy and Kind = @Kind;
        if not exists (select 1 from CUBE_U_RETENTION where ItemKey = @ItemKey)
        begin
            declare @contentid int = (select ContentID from CUBE_U_CONTENT where ContentKey = @ItemKey);
            if @contentid is not null
                insert into CUBE_U_JOB (JobType, SubjectID, DueTime) values (N'ContentCleanup', @contentid, sysutcdatetime());
        end
    end

    if @Action = 5              -- policy listing
    begin
        select distinct 11 as RecordTypeID, PolicyOwner, PolicyName as StorageGroup from CUBE_U_RETENTION;
        return;
    end

    select 3 as RecordTypeID, PolicyOwner, PolicyName as StorageGroup, PolicyDisposition, RetentionDisposition, StartTime
        from CUBE_U_RETENTION where ItemKey = @ItemKey and Kind = @Kind;
end

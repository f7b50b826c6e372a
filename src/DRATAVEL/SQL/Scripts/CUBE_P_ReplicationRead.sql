create procedure CUBE_P_ReplicationRead
    @Action             nvarchar(64)    = null,
    @RTSAfter           datetime2,
    @RTSBefore          datetime2,
    @RID                int             = 0,
    @MaxCount           int             = 2147483647,
    @EntityKind         nvarchar(64)    = null,
    @EntityKey          varbinary(32)   = null
as
begin
    set nocount on;
    declare @anchor varbinary(32), @rts datetime2, @last datetime2 = @RTSAfter, @id int;

    select 17 as RecordTypeID, (select Argument2Key from CUBE_U_CONFIGURATION where Action = 2) as StorageKey,
        @RID as RID, cast(1 as bit) as IsEffective, cast(case when @RID = 0 then 1 else 0 end as bit) as IsFirstHeader;

    -- the policies, then each anchor changed in the window (the earliest first) with its
    -- attachments, each followed by its signature
    select 22 as RecordTypeID, PolicyKey, PolicyOwner, StorageGroup, CreatedTime, isnull(LastCollected, CreatedTime) as LastCollected, BSUsed, BSPurchased
        from CUBE_U_POLICY;

    declare anchors cursor local fast_forward for
        select top (case when @MaxCount > 0 then @MaxCount else 2147483647 end) AnchorKey, max(UpdateTime) as RTS from CUBE_U_ANCHOR_ATTACHMENT
            where (@EntityKey is null or AnchorKey = @EntityKey)
            group by AnchorKey
            having max(UpdateTime) > @RTSAfter and max(UpdateTime) <= @RTSBefore
            order by max(UpdateTime);
    open anchors;
    fetch next from anchors into @anchor, @rts;
    while @@fetch_status = 0
    begin
        select 18 as RecordTypeID, @anchor as AnchorKey, cast(0 as bigint) as ContentLength, @rts as RTS;

        declare attachments cursor local fast_forward for
            select AttachmentID from CUBE_U_ANCHOR_ATTACHMENT where AnchorKey = @anchor order by AttachmentID;
        open attachments;
        fetch next from attachments into @id;
        while @@fetch_status = 0
        begin
            select 19 as RecordTypeID, AnchorKey, ContentKey, ContentType, ContentIndex, InsertTime, UpdateTime,
                case when Disposition = 3 then UpdateTime else cast('0001-01-01' as datetime2) end as DeleteTime, Content
                from CUBE_U_ANCHOR_ATTACHMENT where AttachmentID = @id;

            select 21 as RecordTypeID, a.InsertTime as AttachTime, a.SignatureTime, c.AlgorithmOID, a.SignatureMethod,
                a.VerifyData as SignatureData, a.SignerKeyID as KeyIdentifier, c.ContentKey as CertificateContentKey, c.PublicKeyInfo, c.KeyBitSize
                from CUBE_U_ANCHOR_ATTACHMENT a
                join CUBE_U_CERTIFICATE c on c.KeyIdentifier = a.SignerKeyID and c.CommonName = a.SignerName
                where a.AttachmentID = @id and a.VerifyData is not null;

            fetch next from attachments into @id;
        end
        close attachments;
        deallocate attachments;

        set @last = @rts;
        fetch next from anchors into @anchor, @rts;
    end
    close anchors;
    deallocate anchors;

    select 20 as RecordTypeID, r.StartTime, cast('0001-01-01' as datetime2) as EndTime, p.PolicyKey, r.ItemKey, r.Kind as ItemKind
        from CUBE_U_RETENTION r join CUBE_U_POLICY p on p.StorageGroup = r.PolicyName and isnull(p.PolicyOwner, N'') = isnull(r.PolicyOwner, N'')
        where r.StartTime > @RTSAfter and r.StartTime <= @RTSBefore;

    select 24 as RecordTypeID, @RID + 1 as RID, @last as LastRTS, cast(1 as bit) as IsEffective;
end

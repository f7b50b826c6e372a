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
    declare @anchor varbinary(32), @rts datetime2, @last datetime2, @id int, @count int,
        @time datetime2, @timeid int, @attachment int, @next int, @none datetime2, @skip int;
    set @last = @RTSAfter;
    if @RID is null
        set @RID = 0;
    if @MaxCount is null or @MaxCount <= 0
        set @MaxCount = 2147483647;

    select 17 as RecordTypeID, (select Argument2Key from CUBE_U_CONFIGURATION where Action = 2) as StorageKey,
        @RID as RID, 1 as IsEffective, case when @RID = 0 then 1 else 0 end as IsFirstHeader;

    -- the first read (RID 0) gives the policies, then each anchor changed in the window (the earliest first)
    -- with its attachments, each followed by its signature; a read with the RID of the one before goes on
    -- after the anchors that one gave (RID 1 + anchors given), so a reader asks again until no records come
    if @RID = 0
        select 22 as RecordTypeID, PolicyKey, PolicyOwner, StorageGroup, CreatedTime,
            case when LastCollected is null then CreatedTime else LastCollected end as LastCollected, BSUsed, BSPurchased
            from CUBE_U_POLICY;
    set @skip = 0;
    if @RID > 0
        set @skip = @RID - 1;

    -- the attachments of the window in time order: the last one of an anchor gives the anchor and its time
    set @time = @RTSAfter;
    set @timeid = 2147483647;
    set @count = 0;
    while @count < @MaxCount
    begin
        set @anchor = null;
        select top 1 @anchor = AnchorKey, @rts = UpdateTime, @id = AttachmentID from CUBE_U_ANCHOR_ATTACHMENT
            where (UpdateTime > @time or (UpdateTime = @time and AttachmentID > @timeid)) and UpdateTime <= @RTSBefore
                and (@EntityKey is null or AnchorKey = @EntityKey)
            order by UpdateTime, AttachmentID;
        if @anchor is null
            break;
        set @time = @rts;
        set @timeid = @id;

        if @skip > 0 and not exists (select 1 from CUBE_U_ANCHOR_ATTACHMENT where AnchorKey = @anchor and (UpdateTime > @rts or (UpdateTime = @rts and AttachmentID > @id)))
            set @skip = @skip - 1;
        else if not exists (select 1 from CUBE_U_ANCHOR_ATTACHMENT where AnchorKey = @anchor and (UpdateTime > @rts or (UpdateTime = @rts and AttachmentID > @id)))
        begin
            select 18 as RecordTypeID, @anchor as AnchorKey, CONVERT(bigint, 0) as ContentLength, @rts as RTS;

            set @attachment = 0;
            while 1 = 1
            begin
                set @next = null;
                select top 1 @next = AttachmentID from CUBE_U_ANCHOR_ATTACHMENT where AnchorKey = @anchor and AttachmentID > @attachment order by AttachmentID;
                if @next is null
                    break;
                set @attachment = @next;

                select 19 as RecordTypeID, AnchorKey, ContentKey, ContentType, ContentIndex, InsertTime, UpdateTime,
                    case when Disposition = 3 then UpdateTime else @none end as DeleteTime, Content
                    from CUBE_U_ANCHOR_ATTACHMENT where AttachmentID = @attachment;

                select 21 as RecordTypeID, a.InsertTime as AttachTime, a.SignatureTime, c.AlgorithmOID, a.SignatureMethod,
                    a.VerifyData as SignatureData, a.SignerKeyID as KeyIdentifier, c.ContentKey as CertificateContentKey, c.PublicKeyInfo, c.KeyBitSize
                    from CUBE_U_ANCHOR_ATTACHMENT a
                    join CUBE_U_CERTIFICATE c on c.KeyIdentifier = a.SignerKeyID and c.CommonName = a.SignerName
                    where a.AttachmentID = @attachment and not a.VerifyData is null;
            end

            set @last = @rts;
            set @count = @count + 1;
        end
    end

    if @RID = 0
        select 20 as RecordTypeID, r.StartTime, @none as EndTime, p.PolicyKey, r.ItemKey, r.Kind as ItemKind
            from CUBE_U_RETENTION r join CUBE_U_POLICY p on p.StorageGroup = r.PolicyName
                and ((p.PolicyOwner is null and r.PolicyOwner is null) or p.PolicyOwner = r.PolicyOwner)
            where r.StartTime > @RTSAfter and r.StartTime <= @RTSBefore;

    if @RID = 0
        set @RID = 1;
    select 24 as RecordTypeID, @RID + @count as RID, @last as LastRTS, 1 as IsEffective;
end

create procedure CUBE_P_Attach
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @AnchorKey          varbinary(32),
    @ActionCode         int,
    @ContentType        nvarchar(256)   = null,
    @ContentKey         varbinary(32)   = null,
    @ContentIndex       nvarchar(256)   = null,
    @Content            varbinary(max)  = null,
    @Expires            datetime2       = null,
    @SignerName         nvarchar(256)   = null,
    @SignerKeyID        nvarchar(128)   = null,
    @SignatureMethod    int             = null,
    @SignatureTime      datetime2       = null,
    @VerifyData         varbinary(max)  = null,
    @SignatureValid     int             = null,
    @AccessControl      nvarchar(max)   = null
as
begin
    set nocount on;

    declare @now datetime2 = sysutcdatetime();
    declare @id int;
    declare @disposition int;

    if @SignatureValid = 0
    begin
        select 16 as RecordTypeID, N'E4365-40: attachment signature was not valid.' as ErrorMessage, 5 as ErrorCode;
        return;
    end

    -- an item of the anchor is known by its content type and index
    select @id = AttachmentID from CUBE_U_ANCHOR_ATTACHMENT
        where AnchorKey = @AnchorKey and ContentType = isnull(@ContentType, N'') and ContentIndex = isnull(@ContentIndex, N'') and Disposition <> 3;

    if @ActionCode = 1  -- detach
    begin
        if @id is null
        begin
            select 2 as RecordTypeID, @ContentKey as ContentKey, @now as InsertTime, @now as UpdateTime,
                isnull(@ContentType, N'') as ContentType, isnull(@ContentIndex, N'') as ContentIndex, null as Content, 0 as Disposition;
            return;
        end
        update CUBE_U_ANCHOR_ATTACHMENT set Disposition = 3, UpdateTime = @now where AttachmentID = @id;
        set @disposition = 3;
    end
    else if @id is null
    begin
        insert into CUBE_U_ANCHOR_ATTACHMENT (AnchorKey, ContentKey, ContentType, ContentIndex, Content, InsertTime, UpdateTime, Expires, Disposition,
            SignerName, SignerKeyID, SignatureMethod, SignatureTime, VerifyData, SignatureValid, AccessControl, OwnerName)
        values (@AnchorKey, @ContentKey, isnull(@ContentType, N''), isnull(@ContentIndex, N''), @Content, @now, @now, @Expires, 1,
            @SignerName, @SignerKeyID, @SignatureMethod, @SignatureTime, @VerifyData, @SignatureValid, @AccessControl, @UserName);
        set @id = scope_identity();
        set @disposition = 1;
    end
    else
    begin
        update CUBE_U_ANCHOR_ATTACHMENT set ContentKey = @ContentKey, Content = @Content, UpdateTime = @now, Expires = @Expires, Disposition = 2,
            SignerName = @SignerName, SignerKeyID = @SignerKeyID, SignatureMethod = @SignatureMethod, SignatureTime = @SignatureTime,
            VerifyData = @VerifyData, SignatureValid = @SignatureValid, AccessControl = @AccessControl
            where AttachmentID = @id;
        set @disposition = 2;
    end

    select 1 as RecordTypeID, a.ContentKey, a.InsertTime, a.UpdateTime, a.ContentType, a.ContentIndex, a.Content,
        a.Disposition, a.SignerName, a.SignerKeyID, a.SignatureMethod, a.SignatureTime, a.VerifyData
        from CUBE_U_ANCHOR_ATTACHMENT a where a.AttachmentID = @id;

    -- the subscribers of the anchor
    select 26 as RecordTypeID, s.UserName from CUBE_U_SUBSCRIPTION s where s.AnchorKey = @AnchorKey;
end

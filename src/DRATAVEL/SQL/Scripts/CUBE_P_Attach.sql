create procedure CUBE_P_Attach
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @CallTime           datetime2,
    @AnchorKey          varbinary(32),
    @ActionCode         int,
    @ContentType        nvarchar(256)   = null,
    @ContentKey         varbinary(32)   = null,
    @ContentIndex       nvarchar(256)   = null,
    @Content            image           = null,
    @Expires            datetime2       = null,
    @SignerName         nvarchar(256)   = null,
    @SignerKeyID        nvarchar(128)   = null,
    @SignatureMethod    int             = null,
    @SignatureTime      datetime2       = null,
    @VerifyData         image           = null,
    @SignatureValid     int             = null,
    @AccessControl      nvarchar(1024)  = null
as
begin
    set nocount on;

    declare @id int;

    if @SignatureValid = 0
    begin
        select 16 as RecordTypeID, 'E4365-40: attachment signature was not valid.' as ErrorMessage, 5 as ErrorCode;
        return 0;
    end

    -- an item of the anchor is known by its content, type and index (as the attachment key of the replication writer)
    if @ContentType is null
        set @ContentType = '';
    if @ContentIndex is null
        set @ContentIndex = '';
    select @id = AttachmentID from CUBE_U_ANCHOR_ATTACHMENT
        where AnchorKey = @AnchorKey and ContentKey = @ContentKey and ContentType = @ContentType and ContentIndex = @ContentIndex and Disposition <> 3;

    if @ActionCode = 1  -- detach
    begin
        if @id is null
        begin
            select 2 as RecordTypeID, @ContentKey as ContentKey, @CallTime as InsertTime, @CallTime as UpdateTime,
                @ContentType as ContentType, @ContentIndex as ContentIndex, null as Content, 0 as Disposition;
            return 0;
        end
        update CUBE_U_ANCHOR_ATTACHMENT set Disposition = 3, UpdateTime = @CallTime where AttachmentID = @id;
    end
    else if @id is null
    begin
        insert into CUBE_U_ANCHOR_ATTACHMENT (AnchorKey, AttachmentKey, ContentKey, ContentType, ContentIndex, Content, InsertTime, UpdateTime, Expires, Disposition,
            SignerName, SignerKeyID, SignatureMethod, SignatureTime, VerifyData, SignatureValid, AccessControl, OwnerName)
        values (@AnchorKey, null, @ContentKey, @ContentType, @ContentIndex, @Content, @CallTime, @CallTime, @Expires, 1,
            @SignerName, @SignerKeyID, @SignatureMethod, @SignatureTime, @VerifyData, @SignatureValid, @AccessControl, @UserName);
        select @id = AttachmentID from CUBE_U_ANCHOR_ATTACHMENT
            where AnchorKey = @AnchorKey and ContentKey = @ContentKey and ContentType = @ContentType and ContentIndex = @ContentIndex and Disposition <> 3;
    end
    else
    begin
        update CUBE_U_ANCHOR_ATTACHMENT set ContentKey = @ContentKey, Content = @Content, UpdateTime = @CallTime, Expires = @Expires, Disposition = 2,
            SignerName = @SignerName, SignerKeyID = @SignerKeyID, SignatureMethod = @SignatureMethod, SignatureTime = @SignatureTime,
            VerifyData = @VerifyData, SignatureValid = @SignatureValid, AccessControl = @AccessControl
            where AttachmentID = @id;
    end

    select 1 as RecordTypeID, a.ContentKey, a.InsertTime, a.UpdateTime, a.ContentType, a.ContentIndex, a.Content,
        a.Disposition, a.SignerName, a.SignerKeyID, a.SignatureMethod, a.SignatureTime, a.VerifyData
        from CUBE_U_ANCHOR_ATTACHMENT a where a.AttachmentID = @id;

    -- the subscribers of the anchor
    select 26 as RecordTypeID, s.UserName from CUBE_U_SUBSCRIPTION s where s.AnchorKey = @AnchorKey;
end

create procedure CUBE_P_RW_Attachment
    @AnchorKey          varbinary(32),
    @AnchorKey20        nvarchar(32)    = null,
    @AttachmentKey      varbinary(32),
    @AttachmentKey20    nvarchar(32)    = null,
    @ContentKey         varbinary(32)   = null,
    @ContentKey20       nvarchar(32)    = null,
    @ContentType        nvarchar(256),
    @ContentIndex       nvarchar(256),
    @InsertTime         datetime2,
    @UpdateTime         datetime2,
    @DeleteTime         datetime2       = null,
    @Content            image           = null
as
begin
    set nocount on;
    declare @id int, @disposition int;
    select @id = AttachmentID from CUBE_U_ANCHOR_ATTACHMENT where AttachmentKey = @AttachmentKey;
    -- a deleted attachment has its delete time (none is the earliest time)
    set @disposition = 1;
    if not @DeleteTime is null and @DeleteTime >= @InsertTime
        set @disposition = 3;

    if @id is null
    begin
        insert into CUBE_U_ANCHOR_ATTACHMENT (AnchorKey, AttachmentKey, ContentKey, ContentType, ContentIndex, Content, InsertTime, UpdateTime, Disposition)
            values (@AnchorKey, @AttachmentKey, @ContentKey, @ContentType, @ContentIndex, @Content, @InsertTime, @UpdateTime, @disposition);
        select @id = AttachmentID from CUBE_U_ANCHOR_ATTACHMENT where AttachmentKey = @AttachmentKey;
    end
    else
        update CUBE_U_ANCHOR_ATTACHMENT set ContentKey = @ContentKey, Content = @Content, UpdateTime = @UpdateTime, Disposition = @disposition
            where AttachmentID = @id;

    select @id as AttachmentID;
end

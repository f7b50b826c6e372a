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
    @Content            varbinary(max)  = null
as
begin
    set nocount on;
    declare @id int = (select AttachmentID from CUBE_U_ANCHOR_ATTACHMENT where AttachmentKey = @AttachmentKey);
    declare @disposition int = case when @DeleteTime is not null and @DeleteTime > '0001-01-01' then 3 else 1 end;

    if @id is null
    begin
        insert into CUBE_U_ANCHOR_ATTACHMENT (AnchorKey, AttachmentKey, ContentKey, ContentType, ContentIndex, Content, InsertTime, UpdateTime, Disposition)
            values (@AnchorKey, @AttachmentKey, @ContentKey, @ContentType, @ContentIndex, @Content, @InsertTime, @UpdateTime, @disposition);
        set @id = scope_identity();
    end
    else
        update CUBE_U_ANCHOR_ATTACHMENT set ContentKey = @ContentKey, Content = @Content, UpdateTime = @UpdateTime, Disposition = @disposition
            where AttachmentID = @id;

    select @id;
end

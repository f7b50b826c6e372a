create procedure CUBE_P_RW_AccessControl
    @AttachmentKey      varbinary(32),
    @UserName           nvarchar(256),
    @CreatedTime        datetime2       = null,
    @Privilege          int
as
begin
    set nocount on;
    declare @entries nvarchar(1024);
    select @entries = AccessControl from CUBE_U_ANCHOR_ATTACHMENT where AttachmentKey = @AttachmentKey;
    if @entries is null
        set @entries = '';
    else
        set @entries = @entries + ';';
    update CUBE_U_ANCHOR_ATTACHMENT
        set AccessControl = @entries + @UserName + '=' + CONVERT(nvarchar(16), @Privilege)
        where AttachmentKey = @AttachmentKey;
end

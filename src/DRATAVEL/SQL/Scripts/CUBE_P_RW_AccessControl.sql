create procedure CUBE_P_RW_AccessControl
    @AttachmentKey      varbinary(32),
    @UserName           nvarchar(256),
    @CreatedTime        datetime2       = null,
    @Privilege          int
as
begin
    set nocount on;
    update CUBE_U_ANCHOR_ATTACHMENT
        set AccessControl = case when AccessControl is null then N'' else AccessControl + N';' end + @UserName + N'=' + cast(@Privilege as nvarchar(16))
        where AttachmentKey = @AttachmentKey;
end

create procedure CUBE_P_ContentReport
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @ContentKey         varbinary(32),
    @EventCode          int             = 0,
    @ContentLength      bigint          = null,
    @ContainerURI       nvarchar(1024)  = null,
    @Action             nvarchar(64)    = null,
    @ContentKey20       nvarchar(32)    = null,
    @Content            varbinary(max)  = null
as
begin
    set nocount on;

    -- a replicated content (Action 'ReplicationWrite') is reported as inserted
    if @EventCode = 0       -- inserted in the local cache
    begin
        if exists (select 1 from CUBE_U_CONTENT where ContentKey = @ContentKey)
            update CUBE_U_CONTENT set ContentLength = isnull(@ContentLength, ContentLength), HasContent = 1,
                ContainerURI = isnull(@ContainerURI, ContainerURI), Content = isnull(@Content, Content), ModifiedTime = sysutcdatetime() where ContentKey = @ContentKey;
        else
            insert into CUBE_U_CONTENT (ContentKey, ContentLength, HasContent, ContainerURI, Content, ModifiedTime)
                values (@ContentKey, @ContentLength, 1, @ContainerURI, @Content, sysutcdatetime());
    end
    else if @EventCode = 1  -- deleted
        update CUBE_U_CONTENT set HasContent = 0, ModifiedTime = sysutcdatetime() where ContentKey = @ContentKey;
end

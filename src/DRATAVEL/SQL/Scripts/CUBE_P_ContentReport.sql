create procedure CUBE_P_ContentReport
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @CallTime           datetime2       = null,
    @ContentKey         varbinary(32),
    @EventCode          int             = 0,
    @ContentLength      bigint          = null,
    @ContainerURI       nvarchar(1024)  = null,
    @Action             nvarchar(64)    = null,
    @ContentKey20       nvarchar(32)    = null,
    @Content            image           = null
as
begin
    set nocount on;

    -- a replicated content (Action 'ReplicationWrite') is reported as inserted
    if @EventCode is null
        set @EventCode = 0;
    if @EventCode = 0       -- inserted in the local cache
    begin
        if exists (select 1 from CUBE_U_CONTENT where ContentKey = @ContentKey)
        begin
            update CUBE_U_CONTENT set HasContent = 1, ModifiedTime = @CallTime where ContentKey = @ContentKey;
            if not @ContentLength is null
                update CUBE_U_CONTENT set ContentLength = @ContentLength where ContentKey = @ContentKey;
            if not @ContainerURI is null
                update CUBE_U_CONTENT set ContainerURI = @ContainerURI where ContentKey = @ContentKey;
            if not @Content is null
                update CUBE_U_CONTENT set Content = @Content where ContentKey = @ContentKey;
        end
        else
            insert into CUBE_U_CONTENT (ContentKey, ContentLength, HasContent, LocalState, ContainerURI, Content, ModifiedTime)
                values (@ContentKey, @ContentLength, 1, 0, @ContainerURI, @Content, @CallTime);
    end
    else if @EventCode = 1  -- deleted
        update CUBE_U_CONTENT set HasContent = 0, ModifiedTime = @CallTime where ContentKey = @ContentKey;
end

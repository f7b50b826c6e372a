create procedure CUBE_P_ContentContainerRegister
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @ContainerURI       nvarchar(1024)  = null
as
begin
    set nocount on;

    if @ContainerURI is not null
    begin
        if not exists (select 1 from CUBE_U_CONTAINER where ContainerURI = @ContainerURI)
            insert into CUBE_U_CONTAINER (ContainerURI, CreatedTime, ModifiedTime) values (@ContainerURI, sysutcdatetime(), sysutcdatetime());
        select 28 as RecordTypeID, Kind, ContainerURI, LocalPath, CreatedTime, ModifiedTime from CUBE_U_CONTAINER where ContainerURI = @ContainerURI;
    end
    else
        select 28 as RecordTypeID, Kind, ContainerURI, LocalPath, CreatedTime, ModifiedTime from CUBE_U_CONTAINER;
end

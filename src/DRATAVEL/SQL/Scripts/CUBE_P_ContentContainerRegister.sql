create procedure CUBE_P_ContentContainerRegister
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @CallTime           datetime2,
    @ContainerURI       nvarchar(1024)  = null
as
begin
    set nocount on;

    if not @ContainerURI is null
    begin
        if not exists (select 1 from CUBE_U_CONTAINER where ContainerURI = @ContainerURI)
            insert into CUBE_U_CONTAINER (Kind, ContainerURI, LocalPath, CreatedTime, ModifiedTime) values (0, @ContainerURI, null, @CallTime, @CallTime);
        select 28 as RecordTypeID, Kind, ContainerURI, LocalPath, CreatedTime, ModifiedTime from CUBE_U_CONTAINER where ContainerURI = @ContainerURI;
    end
    else
        select 28 as RecordTypeID, Kind, ContainerURI, LocalPath, CreatedTime, ModifiedTime from CUBE_U_CONTAINER;
end

create table CUBE_U_CONTAINER
(
    ContainerID         int not null identity primary key,
    Kind                int             not null,
    ContainerURI        nvarchar(1024)  not null,
    LocalPath           nvarchar(1024)  null,
    CreatedTime         datetime2       not null,
    ModifiedTime        datetime2       not null
)

create table CUBE_U_CONTAINER
(
    ContainerID         int identity(1,1) not null primary key,
    Kind                int             not null default 0,
    ContainerURI        nvarchar(1024)  not null,
    LocalPath           nvarchar(1024)  null,
    CreatedTime         datetime2       not null,
    ModifiedTime        datetime2       not null
)

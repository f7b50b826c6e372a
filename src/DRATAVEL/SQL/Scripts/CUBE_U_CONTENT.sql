create table CUBE_U_CONTENT
(
    ContentID           int identity(1,1) not null primary key,
    ContentKey          varbinary(32)   not null unique,
    ContentLength       bigint          null,
    HasContent          bit             not null default 0,
    LocalState          int             not null default 0,
    ContainerURI        nvarchar(1024)  null,
    Content             varbinary(max)  null,
    ModifiedTime        datetime2       not null
)

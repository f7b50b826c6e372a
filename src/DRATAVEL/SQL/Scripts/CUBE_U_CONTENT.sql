create table CUBE_U_CONTENT
(
    ContentID           int not null identity primary key,
    ContentKey          varbinary(32)   not null,
    ContentLength       bigint          null,
    HasContent          int             not null,
    LocalState          int             not null,
    ContainerURI        nvarchar(1024)  null,
    Content             image           null,
    ModifiedTime        datetime2       null,
    constraint CUBE_U_CONTENT_UK unique (ContentKey)
)

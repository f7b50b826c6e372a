create table DORLERIA_CONTENT
(
    ContentID           int             not null identity,
    ContentKey          varbinary(32)   not null,
    ContentLength       bigint          null,
    Content             image           null,
    constraint PK_DORLERIA_CONTENT primary key (ContentID),
    constraint UK_DORLERIA_CONTENT_KEY unique (ContentKey)
)

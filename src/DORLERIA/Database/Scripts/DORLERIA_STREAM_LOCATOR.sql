create table DORLERIA_STREAM_LOCATOR
(
    LocatorID           int             not null identity,
    LocatorDigest       varbinary(32)   not null,
    StreamLocator       varbinary(1024) not null,
    ContentKey          varbinary(32)   not null,
    ContentLength       bigint          null,
    RTS                 datetime        not null,
    constraint PK_DORLERIA_STREAM_LOCATOR primary key (LocatorID),
    constraint UK_DORLERIA_STREAM_LOCATOR_DIGEST unique (LocatorDigest)
)

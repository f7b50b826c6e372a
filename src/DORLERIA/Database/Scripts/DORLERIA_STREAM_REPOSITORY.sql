create table DORLERIA_STREAM_REPOSITORY
(
    StreamID            int             not null identity,
    CollectionID        int             not null,
    RepositoryID        int             not null,
    ChangeSetID         int             not null,
    LocatorID           int             not null,
    ContentKey          varbinary(32)   not null,
    ContentClass        int             not null,
    IsAggregated        int             not null,
    RTS                 datetime        not null,
    constraint PK_DORLERIA_STREAM_REPOSITORY primary key (StreamID),
    constraint UK_DORLERIA_STREAM_REPOSITORY_RTS unique (CollectionID, RTS, StreamID),
    constraint UK_DORLERIA_STREAM_REPOSITORY_SET unique (ChangeSetID, ContentKey, StreamID)
)

create table DORLERIA_STREAM_BINDING
(
    RepositoryID        int             not null,
    StreamKey           varbinary(64)   not null,
    ReplicationStatus   int             not null,
    ErrorMessage        varchar(256)    null,
    RTS                 datetime        not null,
    constraint PK_DORLERIA_STREAM_BINDING primary key (RepositoryID, StreamKey)
)

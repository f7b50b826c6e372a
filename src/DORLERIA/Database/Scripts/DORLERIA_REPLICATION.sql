create table DORLERIA_REPLICATION
(
    CollectionID        int             not null,
    RepositoryID        int             not null,
    CollectionManifest  image           null,
    ManifestKey         varbinary(32)   null,
    IsDisabled          int             not null,
    LastReplicatedRTS   datetime        null,
    LastReceivedAT      datetime        null,
    ErrorMessage        varchar(256)    null,
    RTS                 datetime        not null,
    constraint PK_DORLERIA_REPLICATION primary key (CollectionID, RepositoryID)
)

create table DORLERIA_COLLECTION
(
    CollectionID        int             not null identity,
    CollectionURI       varchar(1024)   not null,
    DisplayName         varchar(256)    null,
    UserID              int             null,
    IncarnationTime     datetime        not null,
    InstanceKey         varbinary(32)   null,
    LastChangeRTS       datetime        null,
    constraint PK_DORLERIA_COLLECTION primary key (CollectionID),
    constraint UK_DORLERIA_COLLECTION_URI unique (CollectionURI)
)

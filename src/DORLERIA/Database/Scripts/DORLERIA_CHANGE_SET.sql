create table DORLERIA_CHANGE_SET
(
    ChangeSetID         int             not null identity,
    CollectionID        int             not null,
    ChangeSetKey        varbinary(32)   not null,
    ChangeSetIdentifier varchar(256)    null,
    ChangeSetTime       datetime        null,
    UserID              int             not null,
    RepositoryID        int             null,
    IsAggregate         int             not null,
    AggregatedBy        int             null,
    RTS                 datetime        not null,
    constraint PK_DORLERIA_CHANGE_SET primary key (ChangeSetID),
    constraint UK_DORLERIA_CHANGE_SET_KEY unique (CollectionID, ChangeSetKey)
)

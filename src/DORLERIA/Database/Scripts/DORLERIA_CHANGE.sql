create table DORLERIA_CHANGE
(
    ChangeID            int             not null identity,
    CollectionID        int             not null,
    ChangeSetID         int             not null,
    ItemPath            varchar(1024)   not null,
    Depth               int             not null,
    Kind                int             not null,
    ContainerTime       datetime        null,
    IncarnationTime     datetime        not null,
    ChangeTime          datetime        not null,
    ContentKey          varbinary(32)   null,
    FileSize            bigint          null,
    StreamID            int             null,
    UserID              int             not null,
    IsCurrent           int             not null,
    RTS                 datetime        not null,
    constraint PK_DORLERIA_CHANGE primary key (ChangeID),
    constraint UK_DORLERIA_CHANGE_ITEM unique (CollectionID, ItemPath, ChangeID),
    constraint UK_DORLERIA_CHANGE_SET_ITEM unique (ChangeSetID, ChangeID)
)

create table DORLERIA_NAME
(
    CollectionID        int             not null,
    Anchor              varchar(1024)   not null,
    SortKey             varchar(1024)   not null,
    ItemPath            varchar(1024)   not null,
    AnchorDepth         int             not null,
    RelativePath        varchar(1024)   not null,
    OuterPath           varchar(1024)   not null,
    constraint PK_DORLERIA_NAME primary key (CollectionID, Anchor, SortKey),
    constraint UK_DORLERIA_NAME_ITEM unique (CollectionID, ItemPath, Anchor)
)

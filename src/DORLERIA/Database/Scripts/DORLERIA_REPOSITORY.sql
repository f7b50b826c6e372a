create table DORLERIA_REPOSITORY
(
    RepositoryID        int             not null identity,
    RepositoryURI       varchar(1024)   not null,
    RTS                 datetime        not null,
    constraint PK_DORLERIA_REPOSITORY primary key (RepositoryID),
    constraint UK_DORLERIA_REPOSITORY_URI unique (RepositoryURI)
)

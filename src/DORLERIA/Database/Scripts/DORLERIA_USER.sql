create table DORLERIA_USER
(
    UserID              int             not null identity,
    UserName            varchar(256)    not null,
    RTS                 datetime        not null,
    constraint PK_DORLERIA_USER primary key (UserID),
    constraint UK_DORLERIA_USER_NAME unique (UserName)
)

create table CUBE_U_PERMISSION
(
    UserName        nvarchar(256)   not null,
    Permission      int             not null,
    constraint CUBE_U_PERMISSION_PK primary key (UserName, Permission)
)

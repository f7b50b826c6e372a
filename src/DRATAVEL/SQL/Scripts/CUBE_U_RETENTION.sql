create table CUBE_U_RETENTION
(
    ItemKey             varbinary(32)   not null,
    PolicyName          nvarchar(256)   not null,
    Kind                int             not null,
    PolicyOwner         nvarchar(256)   null,
    PolicyDisposition   int             not null,
    RetentionDisposition int            not null,
    StartTime           datetime2       not null,
    constraint CUBE_U_RETENTION_PK primary key (ItemKey, PolicyName, Kind)
)

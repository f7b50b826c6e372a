create table CUBE_U_CONFIGURATION
(
    Action              int             not null primary key,
    Argument1           int             null,
    Argument2S          nvarchar(1024)  null,
    Argument2Key        varbinary(64)   null,
    Timestamp           datetime2       not null
)

create table CUBE_U_USER
(
    UserName        nvarchar(256)   not null primary key,
    GeneralAccess   int             not null default 0,
    AssertedQuota   bigint          not null default 0,
    ActiveQuota     bigint          not null default 0,
    BSUsed          bigint          not null default 0,
    BSPurchased     bigint          not null default 0
)

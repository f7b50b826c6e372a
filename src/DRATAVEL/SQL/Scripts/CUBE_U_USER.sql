create table CUBE_U_USER
(
    UserName        nvarchar(256)   not null primary key,
    GeneralAccess   int             not null,
    AssertedQuota   bigint          not null,
    ActiveQuota     bigint          not null,
    BSUsed          bigint          not null,
    BSPurchased     bigint          not null
)

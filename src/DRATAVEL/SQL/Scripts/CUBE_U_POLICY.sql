create table CUBE_U_POLICY
(
    PolicyKey           varbinary(32)   not null primary key,
    PolicyOwner         nvarchar(256)   null,
    StorageGroup        nvarchar(256)   not null,
    CreatedTime         datetime2       not null,
    LastCollected       datetime2       null,
    BSUsed              bigint          not null,
    BSPurchased         bigint          not null
)

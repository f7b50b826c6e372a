create table CUBE_U_SUBSCRIPTION
(
    UserName            nvarchar(256)   not null,
    AnchorKey           varbinary(32)   not null,
    CreatedTime         datetime2       not null,
    constraint CUBE_U_SUBSCRIPTION_PK primary key (UserName, AnchorKey)
)

create table CUBE_U_GROUP_MEMBER
(
    GroupURI            nvarchar(450)   not null,
    MemberName          nvarchar(256)   not null,
    RoleName            nvarchar(256)   null,
    NotBefore           datetime2       null,
    NotAfter            datetime2       null,
    SignerName          nvarchar(256)   null,
    SignerKeyID         nvarchar(128)   null,
    Evidence            image           null,
    constraint CUBE_U_GROUP_MEMBER_PK primary key (GroupURI, MemberName)
)

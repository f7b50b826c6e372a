create table CUBE_U_SESSION
(
    AccessToken         nvarchar(64)    not null primary key,
    Verifier            varbinary(32)   null,
    UserName            nvarchar(256)   null,
    KeyIdentifier       nvarchar(128)   null,
    SessionIdentifier   nvarchar(64)    not null,
    CertificateType     nvarchar(64)    null,
    CertificateKey      varbinary(32)   null,
    ClientIP            nvarchar(64)    null,
    IsValidated         int             not null,
    CreatedTime         datetime2       not null,
    ExpiresTime         datetime2       not null
)

create table CUBE_U_CERTIFICATE
(
    CertificateID       int identity(1,1) not null primary key,
    KeyIdentifier       nvarchar(128)   null,
    ContentKey          varbinary(32)   not null,
    ContentKey20        nvarchar(32)    null,
    Content             varbinary(max)  null,
    CertificateType     nvarchar(64)    null,
    PublicKeyInfo       varbinary(max)  null,
    AlgorithmOID        nvarchar(64)    null,
    CommonName          nvarchar(256)   null,
    KeyBitSize          int             null,
    RegisteredTime      datetime2       not null
)

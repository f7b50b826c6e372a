create table CUBE_U_CERTIFICATE
(
    CertificateID       int not null identity primary key,
    KeyIdentifier       nvarchar(128)   null,
    ContentKey          varbinary(32)   not null,
    ContentKey20        nvarchar(32)    null,
    Content             image           null,
    CertificateType     nvarchar(64)    null,
    PublicKeyInfo       image           null,
    AlgorithmOID        nvarchar(64)    null,
    CommonName          nvarchar(256)   null,
    KeyBitSize          int             null,
    RegisteredTime      datetime2       not null
)

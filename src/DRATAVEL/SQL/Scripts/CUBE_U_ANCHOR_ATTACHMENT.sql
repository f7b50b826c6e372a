create table CUBE_U_ANCHOR_ATTACHMENT
(
    AttachmentID        int not null identity primary key,
    AnchorKey           varbinary(32)   not null,
    AttachmentKey       varbinary(32)   null,
    ContentKey          varbinary(32)   null,
    ContentType         nvarchar(256)   not null,
    ContentIndex        nvarchar(256)   not null,
    Content             image           null,
    InsertTime          datetime2       not null,
    UpdateTime          datetime2       not null,
    Expires             datetime2       null,
    Disposition         int             not null,
    SignerName          nvarchar(256)   null,
    SignerKeyID         nvarchar(128)   null,
    SignatureMethod     int             null,
    SignatureTime       datetime2       null,
    VerifyData          image           null,
    SignatureValid      int             null,
    AccessControl       nvarchar(1024)  null,
    OwnerName           nvarchar(256)   null
)

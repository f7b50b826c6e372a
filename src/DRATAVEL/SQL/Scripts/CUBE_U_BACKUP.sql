create table CUBE_U_BACKUP
(
    BackupID            int identity(1,1) not null primary key,
    BackupLabel         nvarchar(256)   null,
    MediaURI            nvarchar(1024)  null,
    Disposition         int             not null default 0,
    CreatedTime         datetime2       not null,
    ModifiedTime        datetime2       not null,
    BackupParameters    nvarchar(max)   null,
    ErrorMessage        nvarchar(max)   null
)

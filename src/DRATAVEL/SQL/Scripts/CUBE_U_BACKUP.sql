create table CUBE_U_BACKUP
(
    BackupID            int not null identity primary key,
    BackupLabel         nvarchar(256)   null,
    MediaURI            nvarchar(1024)  null,
    Disposition         int             not null,
    CreatedTime         datetime2       not null,
    ModifiedTime        datetime2       not null,
    BackupParameters    text            null,
    ErrorMessage        text            null
)

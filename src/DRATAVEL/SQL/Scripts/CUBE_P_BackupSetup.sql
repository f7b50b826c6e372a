create procedure CUBE_P_BackupSetup
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @BackupLabel        nvarchar(256)   = null,
    @Disposition        int             = 0,
    @MediaURI           nvarchar(1024)  = null,
    @Timestamp          datetime2
as
begin
    set nocount on;

    declare @id int;
    select @id = BackupID from CUBE_U_BACKUP where BackupLabel = @BackupLabel;
    if @id is null
    begin
        insert into CUBE_U_BACKUP (BackupLabel, MediaURI, Disposition, CreatedTime, ModifiedTime, BackupParameters, ErrorMessage)
            values (@BackupLabel, @MediaURI, @Disposition, @Timestamp, @Timestamp, null, null);
        -- the time is unique: it tells the new backup
        select @id = BackupID from CUBE_U_BACKUP where CreatedTime = @Timestamp;
    end
    else
        update CUBE_U_BACKUP set MediaURI = @MediaURI, Disposition = @Disposition, ModifiedTime = @Timestamp where BackupID = @id;

    select 27 as RecordTypeID, BackupID, BackupLabel, MediaURI, Disposition, CreatedTime, ModifiedTime, BackupParameters from CUBE_U_BACKUP where BackupID = @id;
end

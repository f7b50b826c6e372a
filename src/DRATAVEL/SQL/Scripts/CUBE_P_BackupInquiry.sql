create procedure CUBE_P_BackupInquiry
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @BackupID           int             = null,
    @BackupLabel        nvarchar(256)   = null
as
begin
    set nocount on;

    select 27 as RecordTypeID, BackupID, BackupLabel, MediaURI, Disposition, CreatedTime, ModifiedTime, BackupParameters from CUBE_U_BACKUP
        where (@BackupID is null or BackupID = @BackupID) and (@BackupLabel is null or BackupLabel = @BackupLabel)
        order by BackupID;
end

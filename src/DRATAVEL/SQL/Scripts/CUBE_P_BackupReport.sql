create procedure CUBE_P_BackupReport
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @BackupID           int,
    @Disposition        int,
    @ErrorMessage       nvarchar(max)   = null
as
begin
    set nocount on;

    update CUBE_U_BACKUP set Disposition = @Disposition, ErrorMessage = @ErrorMessage, ModifiedTime = sysutcdatetime() where BackupID = @BackupID;
end

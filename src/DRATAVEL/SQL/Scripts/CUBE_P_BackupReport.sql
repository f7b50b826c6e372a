create procedure CUBE_P_BackupReport
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @CallTime           datetime2,
    @BackupID           int,
    @Disposition        int,
    @ErrorMessage       text            = null
as
begin
    set nocount on;

    update CUBE_U_BACKUP set Disposition = @Disposition, ErrorMessage = @ErrorMessage, ModifiedTime = @CallTime where BackupID = @BackupID;
end

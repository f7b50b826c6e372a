create procedure CUBE_P_ConfigurationControl
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @Timestamp          datetime2,
    @Action             int,
    @Argument1          int             = null,
    @Argument2S         nvarchar(1024)  = null,
    @Argument2Key       varbinary(64)   = null
as
begin
    set nocount on;

    delete from CUBE_U_CONFIGURATION where Action = @Action;
    insert into CUBE_U_CONFIGURATION (Action, Argument1, Argument2S, Argument2Key, Timestamp)
        values (@Action, @Argument1, @Argument2S, @Argument2Key, @Timestamp);

    select 10 as RecordTypeID,
        (select Argument2Key from CUBE_U_CONFIGURATION where Action = 2) as StorageKey,
        (select Argument2S from CUBE_U_CONFIGURATION where Action = 2) as StorageName;
end

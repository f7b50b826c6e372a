create procedure CUBE_P_AuthCheck
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @AccessToken        nvarchar(64)
as
begin
    set nocount on;

    select 15 as RecordTypeID, UserName, SessionIdentifier, isnull(KeyIdentifier, N'')
        from CUBE_U_SESSION where AccessToken = @AccessToken and IsValidated = 1 and ExpiresTime > sysutcdatetime() and UserName is not null;
end

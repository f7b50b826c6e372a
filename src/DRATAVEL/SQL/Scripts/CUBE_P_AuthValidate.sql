create procedure CUBE_P_AuthValidate
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @Verifier           varbinary(32)
as
begin
    set nocount on;

    declare @token nvarchar(64) = (select AccessToken from CUBE_U_SESSION where Verifier = @Verifier and IsValidated = 0 and ExpiresTime > sysutcdatetime());
    if @token is null
        return;

    -- a verifier is shown once; the token then lives an hour
    update CUBE_U_SESSION set Verifier = null, IsValidated = 1, ExpiresTime = dateadd(hour, 1, sysutcdatetime()) where AccessToken = @token;

    select 14 as RecordTypeID, @token as AccessToken, 3600 as ExpiresIn;
end

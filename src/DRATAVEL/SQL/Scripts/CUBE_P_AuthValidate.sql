create procedure CUBE_P_AuthValidate
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @CallTime           datetime2,
    @Verifier           varbinary(32),
    @ExpiresTime        datetime2
as
begin
    set nocount on;

    declare @token nvarchar(64);
    select @token = AccessToken from CUBE_U_SESSION where Verifier = @Verifier and IsValidated = 0 and ExpiresTime > @CallTime;
    if @token is null
        return 0;

    -- a verifier is shown once; the token then lives an hour
    update CUBE_U_SESSION set Verifier = null, IsValidated = 1, ExpiresTime = @ExpiresTime where AccessToken = @token;

    select 14 as RecordTypeID, @token as AccessToken, 3600 as ExpiresIn;
end

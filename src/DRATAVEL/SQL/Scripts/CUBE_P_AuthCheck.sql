create procedure CUBE_P_AuthCheck
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @CallTime           datetime2,
    @AccessToken        nvarchar(64)
as
begin
    set nocount on;

    select 15 as RecordTypeID, UserName, SessionIdentifier, case when KeyIdentifier is null then '' else KeyIdentifier end as KeyIdentifier
        from CUBE_U_SESSION where AccessToken = @AccessToken and IsValidated = 1 and ExpiresTime > @CallTime and not UserName is null;
end

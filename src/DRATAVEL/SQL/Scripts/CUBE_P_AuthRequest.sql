create procedure CUBE_P_AuthRequest
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @Verifier           varbinary(32),
    @AccessToken        nvarchar(64),
    @KeyIdentifier      nvarchar(128)   = null,
    @CommonName         nvarchar(256)   = null,
    @CertificateType    nvarchar(64)    = null,
    @CertificateContentKey varbinary(32) = null,
    @ClientIP           nvarchar(64)    = null
as
begin
    set nocount on;

    delete from CUBE_U_SESSION where ExpiresTime < sysutcdatetime();
    insert into CUBE_U_SESSION (AccessToken, Verifier, UserName, KeyIdentifier, SessionIdentifier, CertificateType, CertificateKey, ClientIP, IsValidated, CreatedTime, ExpiresTime)
        values (@AccessToken, @Verifier, @CommonName, @KeyIdentifier, cast(newid() as nvarchar(64)), @CertificateType, @CertificateContentKey, @ClientIP, 0,
            sysutcdatetime(), dateadd(minute, 5, sysutcdatetime()));
end

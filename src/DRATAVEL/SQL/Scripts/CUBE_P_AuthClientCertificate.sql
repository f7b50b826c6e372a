create procedure CUBE_P_AuthClientCertificate
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @ClientSessionID    nvarchar(64),
    @KeyIdentifier      nvarchar(128)   = null,
    @CommonName         nvarchar(256)   = null,
    @CertificateType    nvarchar(64)    = null,
    @CertificateContentKey varbinary(32) = null,
    @ClientIP           nvarchar(64)    = null
as
begin
    set nocount on;

    delete from CUBE_U_SESSION where AccessToken = @ClientSessionID;
    insert into CUBE_U_SESSION (AccessToken, UserName, KeyIdentifier, SessionIdentifier, CertificateType, CertificateKey, ClientIP, IsValidated, CreatedTime, ExpiresTime)
        values (@ClientSessionID, @CommonName, @KeyIdentifier, @ClientSessionID, @CertificateType, @CertificateContentKey, @ClientIP, 1,
            sysutcdatetime(), dateadd(hour, 1, sysutcdatetime()));
end

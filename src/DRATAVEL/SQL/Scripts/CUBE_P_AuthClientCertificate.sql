create procedure CUBE_P_AuthClientCertificate
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @CallTime           datetime2,
    @ClientSessionID    nvarchar(64),
    @ExpiresTime        datetime2,
    @KeyIdentifier      nvarchar(128)   = null,
    @CommonName         nvarchar(256)   = null,
    @CertificateType    nvarchar(64)    = null,
    @CertificateContentKey varbinary(32) = null,
    @ClientIP           nvarchar(64)    = null
as
begin
    set nocount on;

    delete from CUBE_U_SESSION where AccessToken = @ClientSessionID;
    insert into CUBE_U_SESSION (AccessToken, Verifier, UserName, KeyIdentifier, SessionIdentifier, CertificateType, CertificateKey, ClientIP, IsValidated, CreatedTime, ExpiresTime)
        values (@ClientSessionID, null, @CommonName, @KeyIdentifier, @ClientSessionID, @CertificateType, @CertificateContentKey, @ClientIP, 1,
            @CallTime, @ExpiresTime);
end

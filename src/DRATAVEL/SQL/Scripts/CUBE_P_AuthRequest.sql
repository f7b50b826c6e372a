create procedure CUBE_P_AuthRequest
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @CallTime           datetime2,
    @Verifier           varbinary(32),
    @AccessToken        nvarchar(64),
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

    delete from CUBE_U_SESSION where ExpiresTime < @CallTime;
    insert into CUBE_U_SESSION (AccessToken, Verifier, UserName, KeyIdentifier, SessionIdentifier, CertificateType, CertificateKey, ClientIP, IsValidated, CreatedTime, ExpiresTime)
        values (@AccessToken, @Verifier, @CommonName, @KeyIdentifier, @ClientSessionID, @CertificateType, @CertificateContentKey, @ClientIP, 0,
            @CallTime, @ExpiresTime);
end

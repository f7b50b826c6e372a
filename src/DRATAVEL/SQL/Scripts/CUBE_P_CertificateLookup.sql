create procedure CUBE_P_CertificateLookup
    @UserName           nvarchar(256)   = null,
    @KeyIdentifier      nvarchar(128)   = null
as
begin
    set nocount on;
    select 13 as RecordTypeID, CertificateType, Content, CommonName, KeyIdentifier
        from CUBE_U_CERTIFICATE
        where (@UserName is null or CommonName = @UserName) and (@KeyIdentifier is null or KeyIdentifier = @KeyIdentifier);
end

create procedure CUBE_P_CertificateRegister
    @Timestamp          datetime2,
    @KeyIdentifier      nvarchar(128)   = null,
    @ContentKey         varbinary(32),
    @ContentKey20       nvarchar(32)    = null,
    @Content            image           = null,
    @CertificateType    nvarchar(64)    = null,
    @PublicKeyInfo      image           = null,
    @AlgorithmOID       nvarchar(64)    = null,
    @CommonName         nvarchar(256)   = null,
    @KeyBitSize         int             = null,
    @WantResult         int             = 0
as
begin
    set nocount on;
    declare @id int;
    select @id = CertificateID from CUBE_U_CERTIFICATE where ContentKey = @ContentKey;
    if @id is null
    begin
        insert into CUBE_U_CERTIFICATE (KeyIdentifier, ContentKey, ContentKey20, Content, CertificateType, PublicKeyInfo, AlgorithmOID, CommonName, KeyBitSize, RegisteredTime)
            values (@KeyIdentifier, @ContentKey, @ContentKey20, @Content, @CertificateType, @PublicKeyInfo, @AlgorithmOID, @CommonName, @KeyBitSize, @Timestamp);
        select @id = CertificateID from CUBE_U_CERTIFICATE where ContentKey = @ContentKey;
    end
    if @WantResult = 1
        select 13 as RecordTypeID, CertificateID, KeyIdentifier from CUBE_U_CERTIFICATE where CertificateID = @id;
end

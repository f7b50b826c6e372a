create procedure CUBE_P_CertificateRegister
    @Timestamp          datetime2,
    @KeyIdentifier      nvarchar(128)   = null,
    @ContentKey         varbinary(32),
    @ContentKey20       nvarchar(32)    = null,
    @Content            varbinary(max)  = null,
    @CertificateType    nvarchar(64)    = null,
    @PublicKeyInfo      varbinary(max)  = null,
    @AlgorithmOID       nvarchar(64)    = null,
    @CommonName         nvarchar(256)   = null,
    @KeyBitSize         int             = null,
    @WantResult         int             = 0
as
begin
    set nocount on;
    declare @id int = (select CertificateID from CUBE_U_CERTIFICATE where ContentKey = @ContentKey);
    if @id is null
    begin
        insert into CUBE_U_CERTIFICATE (KeyIdentifier, ContentKey, ContentKey20, Content, CertificateType, PublicKeyInfo, AlgorithmOID, CommonName, KeyBitSize, RegisteredTime)
            values (@KeyIdentifier, @ContentKey, @ContentKey20, @Content, @CertificateType, @PublicKeyInfo, @AlgorithmOID, @CommonName, @KeyBitSize, @Timestamp);
        set @id = scope_identity();
    end
    if @WantResult = 1
        select 13 as RecordTypeID, @id as CertificateID, KeyIdentifier from CUBE_U_CERTIFICATE where CertificateID = @id;
end

create procedure CUBE_P_RW_Signature
    @AttachmentKey      varbinary(32),
    @AttachTime         datetime2       = null,
    @SignatureTime      datetime2       = null,
    @SignatureMethod    int,
    @SignatureData      image,
    @KeyIdentifier      nvarchar(128)   = null,
    @AlgorithmOID       nvarchar(64)    = null,
    @PublicKeyInfo      image           = null,
    @KeyBitSize         int             = null,
    @CertificateID      int
as
begin
    set nocount on;
    update CUBE_U_ANCHOR_ATTACHMENT
        set SignerName = (select CommonName from CUBE_U_CERTIFICATE where CertificateID = @CertificateID),
            SignerKeyID = @KeyIdentifier, SignatureMethod = @SignatureMethod, SignatureTime = @SignatureTime,
            VerifyData = @SignatureData, SignatureValid = 1
        where AttachmentKey = @AttachmentKey;
end

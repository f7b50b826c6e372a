create procedure CUBE_P_ContentRead
    @ContentKey         varbinary(32)
as
begin
    set nocount on;
    -- a content, else a certificate known by its content key
    if exists (select 1 from CUBE_U_CONTENT where ContentKey = @ContentKey)
        select 5 as RecordTypeID, ContentID, ContentLength, Content from CUBE_U_CONTENT where ContentKey = @ContentKey;
    else
        select 5 as RecordTypeID, CertificateID as ContentID, null as ContentLength, Content from CUBE_U_CERTIFICATE where ContentKey = @ContentKey;
end

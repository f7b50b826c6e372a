create procedure CUBE_P_ContentRead
    @ContentKey         varbinary(32)
as
begin
    set nocount on;
    select 5 as RecordTypeID, ContentID, ContentLength, Content from CUBE_U_CONTENT where ContentKey = @ContentKey
    union all
    select 5 as RecordTypeID, CertificateID, datalength(Content), Content from CUBE_U_CERTIFICATE where ContentKey = @ContentKey;
end

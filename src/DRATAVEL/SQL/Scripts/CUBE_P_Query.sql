create procedure CUBE_P_Query
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @AnchorKey          varbinary(32),
    @After              datetime2       = null,
    @Before             datetime2       = null,
    @ContentType        nvarchar(256)   = null,
    @ContentIndex       nvarchar(256)   = null,
    @Direction          int             = 0,
    @Fetch              int             = 0
as
begin
    set nocount on;

    declare @count int;
    set @count = @Fetch;
    if @count is null or @count <= 0
        set @count = 2147483647;

    -- a forward read goes on after the insert time of the last record it got (the cursor of the reader)
    if @Direction is null or @Direction = 0
        select top (@count) 1 as RecordTypeID, a.ContentKey, a.InsertTime, a.UpdateTime, a.ContentType, a.ContentIndex, a.Content,
            a.Disposition, a.SignerName, a.SignerKeyID, a.SignatureMethod, a.SignatureTime, a.VerifyData
            from CUBE_U_ANCHOR_ATTACHMENT a
            where a.AnchorKey = @AnchorKey and a.Disposition <> 3
                and (@After is null or a.InsertTime > @After)
                and (@Before is null or a.UpdateTime < @Before)
                and (@ContentType is null or a.ContentType = @ContentType)
                and (@ContentIndex is null or a.ContentIndex = @ContentIndex)
            order by a.AttachmentID;
    else
        select top (@count) 1 as RecordTypeID, a.ContentKey, a.InsertTime, a.UpdateTime, a.ContentType, a.ContentIndex, a.Content,
            a.Disposition, a.SignerName, a.SignerKeyID, a.SignatureMethod, a.SignatureTime, a.VerifyData
            from CUBE_U_ANCHOR_ATTACHMENT a
            where a.AnchorKey = @AnchorKey and a.Disposition <> 3
                and (@After is null or a.InsertTime > @After)
                and (@Before is null or a.UpdateTime < @Before)
                and (@ContentType is null or a.ContentType = @ContentType)
                and (@ContentIndex is null or a.ContentIndex = @ContentIndex)
            order by a.AttachmentID desc;
end

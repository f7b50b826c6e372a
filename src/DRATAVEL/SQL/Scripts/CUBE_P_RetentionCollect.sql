create procedure CUBE_P_RetentionCollect
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @SubjectID          int
as
begin
    set nocount on;

    -- a retention past its policy's end: none are timed here, the subject's expired attachments go
    update CUBE_U_ANCHOR_ATTACHMENT set Disposition = 3, UpdateTime = sysutcdatetime()
        where AttachmentID = @SubjectID and Expires is not null and Expires < sysutcdatetime();
end

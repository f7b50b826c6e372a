create procedure CUBE_P_RetentionCollect
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @CallTime           datetime2,
    @SubjectID          int
as
begin
    set nocount on;

    -- a retention past its policy's end: none are timed here, the subject's expired attachments go
    update CUBE_U_ANCHOR_ATTACHMENT set Disposition = 3, UpdateTime = @CallTime
        where AttachmentID = @SubjectID and not Expires is null and Expires < @CallTime;
end

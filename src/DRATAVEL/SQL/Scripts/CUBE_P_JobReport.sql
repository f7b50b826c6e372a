create procedure CUBE_P_JobReport
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @JobID              int,
    @ErrorMessage       nvarchar(max)   = null
as
begin
    set nocount on;

    update CUBE_U_JOB set DoneTime = sysutcdatetime(), ErrorMessage = @ErrorMessage where JobID = @JobID;
end

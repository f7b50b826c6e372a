create procedure CUBE_P_JobReport
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @CallTime           datetime2,
    @JobID              int,
    @ErrorMessage       text            = null
as
begin
    set nocount on;

    update CUBE_U_JOB set DoneTime = @CallTime, ErrorMessage = @ErrorMessage where JobID = @JobID;
end

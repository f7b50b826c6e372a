create procedure CUBE_P_JobSchedule
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @JobType            nvarchar(256),
    @SubjectID          int             = 0,
    @JobParameters      text            = null,
    @DueTime            datetime2
as
begin
    set nocount on;

    insert into CUBE_U_JOB (JobType, SubjectID, JobParameters, DueTime, DoneTime, ErrorMessage) values (@JobType, @SubjectID, @JobParameters, @DueTime, null, null);
end

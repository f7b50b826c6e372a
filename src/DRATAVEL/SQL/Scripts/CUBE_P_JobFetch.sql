create procedure CUBE_P_JobFetch
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @After              datetime2,
    @Before             datetime2,
    @Fetch              int
as
begin
    set nocount on;

    select top (@Fetch) 4 as RecordTypeID, JobID, JobType, DueTime, JobParameters, SubjectID
        from CUBE_U_JOB where DoneTime is null and DueTime > @After and DueTime <= @Before
        order by DueTime;
end

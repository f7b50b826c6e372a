create table CUBE_U_JOB
(
    JobID               int identity(1,1) not null primary key,
    JobType             nvarchar(256)   not null,
    SubjectID           int             not null default 0,
    JobParameters       nvarchar(max)   null,
    DueTime             datetime2       not null,
    DoneTime            datetime2       null,
    ErrorMessage        nvarchar(max)   null
)

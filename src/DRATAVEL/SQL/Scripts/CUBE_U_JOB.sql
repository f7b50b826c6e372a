create table CUBE_U_JOB
(
    JobID               int not null identity primary key,
    JobType             nvarchar(256)   not null,
    SubjectID           int             not null,
    JobParameters       text            null,
    DueTime             datetime2       not null,
    DoneTime            datetime2       null,
    ErrorMessage        text            null
)

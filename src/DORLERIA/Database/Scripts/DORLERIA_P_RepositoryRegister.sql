create procedure DORLERIA_P_RepositoryRegister
    @RepositoryURI      varchar(1024),
    @Timestamp          datetime
as
begin
    declare @RepositoryID int
    declare @Disposition int
    set @Disposition = 2
    select @RepositoryID = RepositoryID from DORLERIA_REPOSITORY where RepositoryURI = @RepositoryURI
    if @RepositoryID is null
    begin
        insert into DORLERIA_REPOSITORY (RepositoryURI, RTS) values (@RepositoryURI, @Timestamp)
        select @RepositoryID = RepositoryID from DORLERIA_REPOSITORY where RepositoryURI = @RepositoryURI
        set @Disposition = 1
    end
    select 2, @RepositoryID, @Disposition
end

create procedure DORLERIA_P_StreamBinding
    @Timestamp          datetime,
    @RepositoryURI      varchar(1024),
    @StreamKey          varbinary(64),
    @ReplicationStatus  int,
    @ErrorMessage       varchar(256)
as
begin
    declare @RepositoryID int
    select @RepositoryID = RepositoryID from DORLERIA_REPOSITORY where RepositoryURI = @RepositoryURI
    if @RepositoryID is null
    begin
        insert into DORLERIA_REPOSITORY (RepositoryURI, RTS) values (@RepositoryURI, @Timestamp)
        select @RepositoryID = RepositoryID from DORLERIA_REPOSITORY where RepositoryURI = @RepositoryURI
    end
    if exists (select RepositoryID from DORLERIA_STREAM_BINDING where RepositoryID = @RepositoryID and StreamKey = @StreamKey)
        update DORLERIA_STREAM_BINDING set ReplicationStatus = @ReplicationStatus, ErrorMessage = @ErrorMessage, RTS = @Timestamp
        where RepositoryID = @RepositoryID and StreamKey = @StreamKey
    else
        insert into DORLERIA_STREAM_BINDING (RepositoryID, StreamKey, ReplicationStatus, ErrorMessage, RTS)
            values (@RepositoryID, @StreamKey, @ReplicationStatus, @ErrorMessage, @Timestamp)
end

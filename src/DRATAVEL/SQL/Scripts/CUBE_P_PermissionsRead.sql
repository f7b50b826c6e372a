create procedure CUBE_P_PermissionsRead
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @CallTime           datetime2,
    @AffectedUserName   nvarchar(256)
as
begin
    set nocount on;

    select 30 as RecordTypeID, Permission from CUBE_U_PERMISSION where UserName = @AffectedUserName;
    select 32 as RecordTypeID, MemberName, GroupURI from CUBE_U_GROUP_MEMBER
        where MemberName = @AffectedUserName and (NotAfter is null or NotAfter > @CallTime);
end

create procedure CUBE_P_GroupMemberRegister
    @UserName           nvarchar(256)   = null,
    @SessionIdentifier  nvarchar(64)    = null,
    @GroupURI           nvarchar(450),
    @MemberName         nvarchar(256),
    @RoleName           nvarchar(256)   = null,
    @NotBefore          datetime2       = null,
    @NotAfter           datetime2       = null,
    @SignerName         nvarchar(256)   = null,
    @SignerKeyID        nvarchar(128)   = null,
    @Evidence           image           = null
as
begin
    set nocount on;

    delete from CUBE_U_GROUP_MEMBER where GroupURI = @GroupURI and MemberName = @MemberName;
    insert into CUBE_U_GROUP_MEMBER (GroupURI, MemberName, RoleName, NotBefore, NotAfter, SignerName, SignerKeyID, Evidence)
        values (@GroupURI, @MemberName, @RoleName, @NotBefore, @NotAfter, @SignerName, @SignerKeyID, @Evidence);

    select 32 as RecordTypeID, MemberName, GroupURI from CUBE_U_GROUP_MEMBER where GroupURI = @GroupURI and MemberName = @MemberName;
end

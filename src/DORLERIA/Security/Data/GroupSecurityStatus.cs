using System.Collections.Generic;

using Security.P4536.Data;

namespace DORLERIA.Security.Data
{
    /// <summary>
    /// A group's security as its repository holds it: the anchor it is published under, its quorum (null until
    /// an owner applied a group definition) and the member certificates.
    /// </summary>
    public class GroupSecurityStatus
    {
        public byte[] Anchor;

        public GroupQuorumData Quorum;

        public List<GroupCertificateStatus> Certificates;
    }
}

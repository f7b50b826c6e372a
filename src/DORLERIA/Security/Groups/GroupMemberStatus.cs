using System.Collections.Generic;

using Security.P4536;
using Security.P4536.Data;

namespace DORLERIA.Security.Groups
{
    public class GroupMemberStatus : IGroupMemberStatus
    {
        public GroupMemberStatus(GroupMemberDisposition disposition)
        {
            Disposition = disposition;
        }

        public GroupMemberDisposition Disposition { get; }

        public bool IsAvailable => Disposition == GroupMemberDisposition.Present && CPK != null;

        public ICollectionProtectionKey CPK { get; set; }

        public CollectionProtectionKeySet ProtectionKeys => new CollectionProtectionKeySet()
        {
            CPKs = (CPK != null) ? new List<ICollectionProtectionKey>() { CPK } : new List<ICollectionProtectionKey>()
        };

        public GroupCertificateData Data { get; set; }

        public byte[] EncodedGMC { get; set; }
    }
}

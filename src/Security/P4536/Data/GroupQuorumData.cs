/*
 * Record naming a group by URI, an anchor key given as raw bytes, and the user names of the
 * group's owners.
 */
using Common;
using Serialization.BER;
using System.Collections.Generic;
using System.Security.Authentication.ExtendedProtection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Security.P4536.Data
{
    public class GroupQuorumData
    {
        public string GroupURI;
        public byte[] RefersToAnchorKey;
        public List<string> OwnerUserNames;
    }
}

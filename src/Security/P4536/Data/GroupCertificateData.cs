/*
 * Group certificate contents: the group URI, its assertions and the signatures over them.
 */
using System.Collections.Generic;

namespace Security.P4536.Data
{
    public class GroupCertificateData
    {
        public string GroupURI;
        public List<GroupCertificateAssertion> Assertions;
        public List<GroupCertificateSignature> Signatures;
    }
}

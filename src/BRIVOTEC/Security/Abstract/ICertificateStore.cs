/*
 * Contract for a certificate store. It lists subject statuses and registers certificates with a
 * bool outcome. It looks up status, a subject's certificate, a certificate by subject and signer,
 * and peer certificates. AreMutuallyTrusting checks two subjects, and GetOtherNodeCert4765 returns
 * a Subject from a key identifier and a name.
 */
using BRIVOTEC.Security.Data;
using System.Collections.Generic;

namespace BRIVOTEC.Security.Abstract
{
    public interface ICertificateStore
    {
        IEnumerable<CertificateSubjectStatus> Certificates { get; }

        bool RegisterCertificate(Certificate certificate);
        CertificateSubjectStatus LookupSubjectStatus(Subject subject);
        Certificate LookupSubjectCertificate(Subject subject);
        Certificate LookupCertificate(Subject subject, Subject signer);
        Certificate[] GetPeerCertificates(Subject subject);
        bool AreMutuallyTrusting(Subject left, Subject right);
        Subject GetOtherNodeCert4765(string keyid, string name);
    }
}

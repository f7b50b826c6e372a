namespace Applications.Chat.Data
{
    public enum CertificateDisposition
    {
        Unspecified = 0,
        SelfSigned = 2,
        TrustedName = 1,
        /// <summary>
        /// Issued by another (subject and issuer differ): its name is vouched for by its issuer, so
        /// this is TrustedName, and a chain gives it its role (EndUser, DomainAuthority,
        /// ApplicationRoot).
        /// </summary>
        Chained = TrustedName,
        EndUser = 17,
        DomainAuthority = 33,
        ApplicationRoot = 49
    }
}
